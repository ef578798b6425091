// Stand-in for the school's server, which can't be had here: a small in-memory service, not the
// real server, that does what shared/api.md (beside this repository) describes with the data of
// seed.json, plus the teacher side that lets a person or a test push calls, broadcasts and
// assignments.
ClassroomServer.StandInServer.Build(args).Run();
