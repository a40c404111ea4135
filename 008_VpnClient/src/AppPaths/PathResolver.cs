/*
 * Builds absolute directory paths under a base folder that sits beside the executing assembly,
 * taking every folder name from string resources looked up by numeric ID. The base directory is
 * resolved once and cached, and every other path is built from it. The architecture folder name is
 * put together from a prefix, an optional 64-bit part and a suffix. EnumeratePaths pairs the base
 * with three subfolder names and yields their full paths one by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AppPaths
{
    abstract class PathResolver
    {
        /// <summary>
        /// The first access computes the path and it is then reused, so the assembly location is
        /// read only once per process.
        /// </summary>
        private static readonly Lazy<string> baseDirectory = new Lazy<string>(() => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), Resources.StringResources.GetString(29608)));

        public static string GetBaseDirectory() => PathResolver.baseDirectory.Value;

        public static string GetArchitectureDirectory() => System.IO.Path.Combine(PathResolver.GetBaseDirectory(), PathResolver.GetArchitectureFolder());

        /// <summary>
        /// This gives the same path as the second item yielded by EnumeratePaths, because both use
        /// resource 12892 on the same base.
        /// </summary>
        public static string GetBaseDirectoryPath() => System.IO.Path.Combine((System.String)PathResolver.GetBaseDirectoryObject(), Resources.StringResources.GetString(12892));

        public static System.Collections.Generic.IEnumerable<string> EnumeratePaths()
        {
            // Because this is an iterator, these lookups run only when the caller starts
            // enumerating, not when the method is called.
            System.String[] folders = new System.String[] { (System.String)PathResolver.LookupStringById(29582), (System.String)PathResolver.LookupStringById(12892), PathResolver.GetArchitectureFolder() };
            foreach (System.String folder in folders)
            {
                yield return (System.String)PathResolver.CombinePaths(PathResolver.GetBaseDirectory(), folder);
            }
        }

        internal static System.Boolean IsOperatingSystem64Bit() => System.Environment.Is64BitOperatingSystem;

        internal static System.Object LookupStringById(System.Int32 c) => Resources.StringResources.GetString(c);

        /// <summary>
        /// The as-casts turn any non-string argument into null, and string.Concat treats null as
        /// empty.
        /// </summary>
        internal static System.Object ConcatStrings(System.Object c, System.Object d, System.Object e) => string.Concat(c as System.String, d as System.String, e as System.String);

        private static System.String GetArchitectureFolder()
        {
            System.String c = Resources.StringResources.GetString(12846);
            System.Object d;
            // On a 64-bit OS the name is prefix, resource 12868, then suffix. Otherwise the middle
            // part is left out and only the prefix and suffix are joined.
            if (PathResolver.IsOperatingSystem64Bit())
            {
                d = PathResolver.LookupStringById(12868);
            }
            else
            {
                d = "";
            }
            return (System.String)PathResolver.ConcatStrings(c, d, PathResolver.LookupStringById(12880));
        }

        /// <summary>
        /// A non-string argument becomes null through the as-cast, and Path.Combine throws
        /// ArgumentNullException for null.
        /// </summary>
        internal static System.Object CombinePaths(System.Object c, System.Object d) => System.IO.Path.Combine(c as System.String, d as System.String);

        internal static System.Object GetBaseDirectoryObject() => PathResolver.GetBaseDirectory();
    }
}
