// Stand-in for the InControl input library that the game ships: a device, known to the plug-in only by its type's name.
namespace InControl
{
    /// <summary>
    /// Empty here, unlike InControl's device.
    /// </summary>
    public class InputDevice
    {
    }
}
