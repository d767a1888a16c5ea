/*
 * Stand-in host: the attribute the runtime reads by name, so the host's picked-file type (built in
 * AppleEssentials) may override Essentials' internal file reader.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName) => AssemblyName = assemblyName;
    public string AssemblyName { get; }
}
