/*
 * Loads the ServerSync and LitJson2 dependencies at runtime. It reuses an assembly of that name
 * already in the AppDomain, otherwise reads the embedded resource from the owning assembly, and
 * only for ServerSync falls back to a loose DLL beside the owner. Both callers pass required, so a
 * failure throws FileNotFoundException instead of returning null.
 */
using System;
using System.IO;
using System.Reflection;

namespace DrameVia
{
    internal static class EmbeddedDependencyResolver
    {
        internal static Assembly LoadServerSync(Assembly owner)
        {
            return LoadEmbeddedAssembly(owner, "ServerSync", "DrameVia.ServerSync.dll", "ServerSync.dll", required: true);
        }

        internal static Assembly LoadLitJson(Assembly owner)
        {
            return LoadEmbeddedAssembly(owner, "LitJson2", "DrameVia.LitJson2.dll", null, required: true);
        }

        private static Assembly LoadEmbeddedAssembly(Assembly owner, string dependencyName, string resourceName, string looseFileName, bool required)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            // The name match ignores case and version, so any loaded assembly with that name is
            // returned.
            Assembly loaded = FindLoaded(dependencyName);
            if (loaded != null)
            {
                return loaded;
            }

            using (Stream stream = owner.GetManifestResourceStream(resourceName))
            {
                // Empty streams and streams longer than int.MaxValue are skipped and fall through
                // to the file fallback.
                if (stream != null && stream.Length > 0 && stream.Length <= int.MaxValue)
                {
                    byte[] bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full; a short stream leaves offset below the length and nothing is loaded
                    // from it.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    if (offset == bytes.Length)
                    {
                        return Assembly.Load(bytes);
                    }
                }
            }

            // owner.Location is empty when the owner was itself loaded from bytes, which skips
            // this fallback.
            if (!string.IsNullOrEmpty(looseFileName) && !string.IsNullOrEmpty(owner.Location))
            {
                string directory = Path.GetDirectoryName(owner.Location);
                if (!string.IsNullOrEmpty(directory))
                {
                    string candidate = Path.Combine(directory, looseFileName);
                    if (File.Exists(candidate))
                    {
                        return Assembly.LoadFrom(candidate);
                    }
                }
            }

            if (required)
            {
                throw new FileNotFoundException("DrameVia could not load embedded dependency " + dependencyName + ".");
            }

            return null;
        }

        private static Assembly FindLoaded(string dependencyName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                AssemblyName assemblyName = assemblies[i].GetName();
                if (string.Equals(assemblyName.Name, dependencyName, StringComparison.OrdinalIgnoreCase))
                {
                    return assemblies[i];
                }
            }

            return null;
        }
    }
}
