/*
 * Plays incoming or outgoing ringtone files from the app's Assets/ringtones folder with a WPF
 * MediaPlayer, looping them until stopped and keeping at most one player at a time.
 */
using System.IO;
using System.Windows.Media;

namespace SoltaDor.Sip;

/// <summary>
/// Reproduce tonos de llamada incluidos en <c>Assets/ringtones</c>.
/// Debe usarse únicamente desde el hilo de la interfaz.
/// </summary>
public sealed class RingtonePlayer : IDisposable
{
    private MediaPlayer? _player;

    private static string ResolvePath(string fileName)
    {
        return Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "ringtones",
            fileName));
    }


    public void PlayIncoming() => Play(ResolvePath("cymetor_in_ring.mp3"));

    public void PlayOutgoing() => Play(ResolvePath("cymetor_out_ring.mp3"));

    private void Play(string path)
    {
        if (!File.Exists(path))
        {
            Console.WriteLine($"[RingtonePlayer] Archivo no encontrado: {path}");
            return;
        }

        // Stopping first releases any tone already playing, so a new tone replaces it instead of
        // overlapping.
        Stop();

        _player = new MediaPlayer();
        _player.MediaEnded += OnMediaEnded;
        _player.Open(new Uri(path, UriKind.Absolute));
        _player.Play();
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        if (_player == null)
        {
            return;
        }

        // Rewinding and replaying on each MediaEnded makes the tone loop until Stop is called.
        _player.Position = TimeSpan.Zero;
        _player.Play();
    }

    public void Stop()
    {
        if (_player == null)
        {
            return;
        }

        // Detaching the handler keeps the closed player from calling back into this instance.
        _player.MediaEnded -= OnMediaEnded;
        _player.Stop();
        _player.Close();
        _player = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
