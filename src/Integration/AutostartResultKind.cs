/*
 * Result kinds for autostart configuration: HkcuRun or Unsupported.
 */
namespace DalvaLin.Desktop.Integration;

public enum AutostartResultKind
{
    HkcuRun,
    Unsupported,
}
