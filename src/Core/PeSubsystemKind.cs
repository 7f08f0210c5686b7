/*
 * Subsystem values as in the PE optional header: 2 is GUI, 3 is console.
 */
namespace DalvaLin.Desktop.Core;

public enum PeSubsystemKind
{
    Unknown = 0,
    Gui     = 2,
    Console = 3,
}
