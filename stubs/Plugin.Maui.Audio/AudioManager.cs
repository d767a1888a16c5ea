/*
 * Stands in for Plugin.Maui.Audio's audio manager: it makes players of WAV streams or files and
 * recorders of the stand-in microphone.
 */
using Microsoft.Maui.Storage;

namespace Plugin.Maui.Audio;

/// <summary>Makes players and recorders.</summary>
public interface IAudioManager
{
    /// <summary>A player of a WAV stream; the stream is read at once.</summary>
    IAudioPlayer CreatePlayer(Stream audioStream);

    /// <summary>A player of a WAV file: a path on disk, or else a file of the app package.</summary>
    IAudioPlayer CreatePlayer(string fileName);

    IAudioRecorder CreateRecorder();
}

/// <summary>The audio manager.</summary>
public class AudioManager : IAudioManager
{
    static IAudioManager? current;

    public static IAudioManager Current => current ??= new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);

    public IAudioPlayer CreatePlayer(string fileName)
    {
        if (File.Exists(fileName))
        {
            using var file = File.OpenRead(fileName);
            return new AudioPlayer(file);
        }
        using var packaged = FileSystem.OpenAppPackageFileAsync(fileName).GetAwaiter().GetResult();
        return new AudioPlayer(packaged);
    }

    public IAudioRecorder CreateRecorder() => new AudioRecorder();
}
