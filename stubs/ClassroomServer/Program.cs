// Stand-in for the school's server, which can't be had here: a small in-memory service that does
// what shared/api.md (beside this repository) describes, with the data of seed.json, plus the teacher side that
// lets a person or a test push calls, broadcasts and assignments. Not the real server.
ClassroomServer.StandInServer.Build(args).Run();
