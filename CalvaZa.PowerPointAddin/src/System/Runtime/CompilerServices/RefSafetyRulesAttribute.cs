/*
 * Sets the assembly's identity metadata and defines a module-level attribute that stores a single
 * version integer. The AssemblyFileVersion set here is the value Inbox.WriteStatus reads back as
 * addin_version.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: CompilationRelaxations(CompilationRelaxations.NoStringInterning)]
[assembly: AssemblyTitle("CalvaZa — dodatek PowerPoint")]
[assembly: AssemblyCompany("MILEDEX")]
[assembly: AssemblyProduct("CalvaZa")]
[assembly: AssemblyCopyright("© MILEDEX")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyVersion("1.0.0.0")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple = false permits at most one instance per module, and the constructor only
    /// stores its argument in the readonly Version field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
