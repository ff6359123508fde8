// Stand-in for the host SDK's file factory (Aspex.Internal.SDK): the host keeps its configuration files (e.g.
// Engine/Configuration/...) under its own folder, the folder the running program was started from.
using System;
using System.IO;

namespace Aspex.Internal.SDK
{
    public static class FileFactory
    {
        public static string GetConfigurationFilePath(string relativePath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
    }
}
