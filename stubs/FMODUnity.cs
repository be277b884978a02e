// Stand-in for the FMOD for Unity integration (FMODUnity namespace); the plug-in only imports the namespace.
namespace FMODUnity
{
    // src only imports this namespace; a type must exist for the namespace to be seen, and an internal one can't be named.
    internal static class ImportedNamespace { }
}
