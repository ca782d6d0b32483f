using System.Text.Json;
using System.Threading.Tasks;

namespace Ro3Emu.Launcher;

/// <summary>
/// The surface the window uses to talk to whichever launcher controller is active.
/// </summary>
public interface ILauncherController : System.IDisposable
{
    /// <summary>
    /// The window reads this to pick its hero image for the current mode.
    /// </summary>
    HeroImage Hero { get; }

    /// <summary>Handles one command sent from the page.</summary>
    Task HandleAsync(string cmd, JsonElement message);
}
