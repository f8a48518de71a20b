/*
 * Plays short interface sound effects through one shared WPF MediaPlayer, each method opening a
 * fixed wav file under Resources, setting its own volume and starting playback. Because every call
 * reopens the same player, a new sound cuts off one still playing, and the volume set by the last
 * call stays on the player. Any exception from opening or playing is caught and its message passed
 * to DarkMessageBox.Show, so a failure is not thrown on to the caller.
 */
using System.Windows.Media;

namespace GitHammer.Helpers;

public class SfxHelper
{
    /// <summary>
    /// Shared by all methods; Open replaces whatever media it held before.
    /// </summary>
    private readonly MediaPlayer _playerSfx = new();
    /// <summary>
    /// Never changed, so the hover sound always resolves to Confirm1.wav.
    /// </summary>
    private int currMouseOver = 1;

    /// <summary>
    /// Quietest sound here, at 0.1 on MediaPlayer's 0 to 1 volume scale; the file name is built
    /// from currMouseOver.
    /// </summary>
    public void PlayMouseOverBtnSfx()
    {
        try
        {
            var path = $"Resources/Confirm{currMouseOver}.wav";
            _playerSfx.Open(new Uri(path, UriKind.Relative));
            _playerSfx.Volume = 0.1;
            _playerSfx.Play();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Error playing music: " + ex.Message, String.Empty);
        }
    }

    public void PlaySecondaryMouseOverBtnSfx()
    {
        try
        {
            var path = "Resources/MouseOverButton.wav";
            _playerSfx.Open(new Uri(path, UriKind.Relative));
            _playerSfx.Volume = 0.2;
            _playerSfx.Play();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Error playing music: " + ex.Message, String.Empty);
        }
    }

    public void PlayClickBtnSfx()
    {
        try
        {
            var path = "Resources/Click.wav";
            _playerSfx.Open(new Uri(path, UriKind.Relative));
            _playerSfx.Volume = 0.4;
            _playerSfx.Play();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Error playing music: " + ex.Message, String.Empty);
        }
    }
    
    public void PlaySuccessSfx()
    {
        try
        {
            var path = "Resources/Confirm3.wav";
            _playerSfx.Open(new Uri(path, UriKind.Relative));
            _playerSfx.Volume = 0.4;
            _playerSfx.Play();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Error playing music: " + ex.Message, String.Empty);
        }
    }
    
    public void PlayErrSfx()
    {
        try
        {
            var path = "Resources/Back3.wav";
            _playerSfx.Open(new Uri(path, UriKind.Relative));
            _playerSfx.Volume = 0.4;
            _playerSfx.Play();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Error playing music: " + ex.Message, String.Empty);
        }
    }
}
