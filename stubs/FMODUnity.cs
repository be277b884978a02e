// Stand-in for the FMOD for Unity integration (FMODUnity namespace); the plug-in only imports the namespace.
namespace FMODUnity
{
    public static class RuntimeManager
    {
    }
}
