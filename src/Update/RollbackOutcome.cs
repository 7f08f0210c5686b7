/*
 * Rollback result kinds: restore done or possible, missing rollback point or binary,
 * store-managed, or failure.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalvaLin.Desktop.Update;

public enum RollbackOutcome
{
    WouldRestore,

    Restored,

    NoRollbackPoint,

    PrevBinaryMissing,

    StoreManaged,

    Failed,
}
