namespace System.Runtime.CompilerServices;

/// <summary>net48 lacks the attribute; the C# compiler only needs its name.</summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class ModuleInitializerAttribute : Attribute { }
