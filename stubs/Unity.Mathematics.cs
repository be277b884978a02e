// Stand-in for the Unity.Mathematics package: the plug-in only imports its namespace.
#pragma warning disable CS8981
namespace Unity.Mathematics
{
    public static class math { }
}
