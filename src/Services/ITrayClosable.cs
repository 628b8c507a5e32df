/*
 * Lets a window ask not to be hidden to the tray when closed.
 */
namespace SoltaDor.Services;

public interface ITrayClosable
{
    bool AllowTrayClose { get; set; }
}
