/*
 * Registers RPC methods by name, each handler taking JSON parameters and asynchronously returning
 * an optional result.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaLin.Desktop.Rpc;

public interface IRpcRegistrar
{
    void Register(string method, System.Func<JsonElement, Task<object?>> handler);
}
