/*
 * Resolves assembly load requests for the current AppDomain from compressed copies stored as
 * manifest resources in this assembly. Attach subscribes ResolveAssembly to AssemblyResolve once.
 * Each request is checked first against a cache of earlier misses, then against assemblies already
 * loaded, and only then looked up in the name tables; a match is inflated into memory and loaded
 * together with its debug symbols when a symbol resource is listed too. The tables are filled in
 * the static constructor and only read afterwards, while the miss cache is shared across threads
 * under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using ResolveEventArgs = System.ResolveEventArgs;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards only nullCache, since resolve events can arrive on several threads at once.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name from ResolveEventArgs.Name, so a name that once failed
        /// is answered with null without scanning loaded assemblies or decompressing anything.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name, prefixed with "culture." for culture-specific requests, to
        /// the manifest resource holding that assembly.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Same keys as assemblyNames; only the entries listed here are loaded with debug symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Every resource name ends in ".compressed", so every lookup goes through the deflate path
        /// in LoadStream.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("asyncdelegatecommand", "costura.asyncdelegatecommand.dll.compressed");
            assemblyNames.Add("communication", "costura.communication.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("microsoft.expression.interactions", "costura.microsoft.expression.interactions.dll.compressed");
            assemblyNames.Add("serilog", "costura.serilog.dll.compressed");
            assemblyNames.Add("serilog.sinks.console", "costura.serilog.sinks.console.dll.compressed");
            assemblyNames.Add("serilog.sinks.file", "costura.serilog.sinks.file.dll.compressed");
            symbolNames.Add("serilog.sinks.file", "costura.serilog.sinks.file.pdb.compressed");
            assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.compressed");
            assemblyNames.Add("wpfhelper", "costura.wpfhelper.dll.compressed");
        }

        /// <summary>
        /// Maps a null culture to the empty string, so a null culture and the invariant culture
        /// (whose Name is empty) compare as equal.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
                return "";

            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture name only, case-insensitively, ignoring version and
        /// public key, and returns the first loaded assembly that fits or null.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int bytes;
            while ((bytes = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, bytes);
            }
        }

        /// <summary>
        /// Resources ending in ".compressed" are inflated fully into a MemoryStream, which stays
        /// usable after the resource and deflate streams are disposed; others are returned as the
        /// raw resource stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (var resourceStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(resourceStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    // Rewinds so callers read the inflated bytes from the start.
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key is absent from the table, which callers treat as "not
        /// embedded".
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, which the MemoryStream from LoadStream supports.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the table key; for example "Serilog" with the neutral culture has an empty
            // culture name, gives "serilog" and finds "costura.serilog.dll.compressed", while
            // culture "de" would give "de.serilog", which no table lists, so null is returned.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                    return null;
                assemblyData = ReadStream(stream);
            }
            // A missing symbol resource is normal and falls through to loading the assembly bytes
            // alone.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// The order matters: an assembly already in the domain is returned before any embedded
        /// copy is loaded, so the same simple name is not loaded twice.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Records the miss before the retargetable attempt, so the next request with
                    // the same full name stops at the cache check.
                    nullCache[e.Name] = true;
                }
                // Return null if the assembly was not found.
                // The framework is able to proceed in some scenarios
                // if a secondary assembly is not found.
                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        private static int isAttached;

        /// <summary>
        /// Interlocked.Exchange stores 1 and returns the previous value, so only the first caller
        /// sees 0 and adds the handler, even when calls race.
        /// </summary>
        public static void Attach()
        {
            // Make sure that we are attached only once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
