using System.Speech.Synthesis;

namespace SmartClassroom.Display.Services;

public sealed class SpeechService
{
    private readonly SpeechSynthesizer _synthesizer = new();

    public SpeechService()
    {
        _synthesizer.SetOutputToDefaultAudioDevice();
    }

    public void Speak(string text, int repeatCount)
    {
        // A new announcement replaces whatever is still being read. SpeakAsync only queues the
        // text, so the alert window is not blocked while it is spoken.
        _synthesizer.SpeakAsyncCancelAll();
        for (var i = 0; i < Math.Max(1, repeatCount); i++)
        {
            _synthesizer.SpeakAsync(text);
        }
    }
}
