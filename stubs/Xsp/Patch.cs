// Build step for the xsp4 stand-in: points xsp4.exe's references to Mono.Security.Protocol.Tls
// types at TlsShim.dll and writes the patched copy to the folder given.
using System;
using System.IO;
using Mono.Cecil;

class Patch
{
    static void Main(string[] args)
    {
        ModuleDefinition module = ModuleDefinition.ReadModule(args[0]);
        AssemblyNameReference shim = new AssemblyNameReference("TlsShim", new Version(1, 0, 0, 0));
        module.AssemblyReferences.Add(shim);
        foreach (TypeReference type in module.GetTypeReferences())
            if (type.Namespace == "Mono.Security.Protocol.Tls")
                type.Scope = shim;
        module.Write(Path.Combine(args[1], Path.GetFileName(args[0])));
    }
}
