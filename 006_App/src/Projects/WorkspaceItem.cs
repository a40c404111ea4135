/*
 * Maps a workspace entry to and from JSON with a name, a main path, optional extra paths and an
 * icon, turning the main path into an absolute path whenever it is set or read. EnumeratePaths
 * yields the main path and then any extra paths. Equality and hashing use only the stored main
 * path and the name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Projects
{
    internal class WorkspaceItem
    {
        private object _path;

        private string _name;

        private string[] _paths;

        private Uri _icon;

        [JsonProperty("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [JsonProperty("Path")]
        public string Path
        {
            get
            {
                return System.IO.Path.GetFullPath((string) _path);
            }

            // A relative value is resolved against the current directory at set time, so the field
            // holds an absolute path.
            set { _path = System.IO.Path.GetFullPath(value); }
        }

        [JsonProperty("Paths")]
        public string[] Paths
        {
            get { return _paths; }
            set { _paths = value; }
        }

        [JsonProperty("Icon")]
        public Uri Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        public IEnumerable<string> EnumeratePaths()
            {
                yield return Path;

                // A null Paths ends the sequence after the main path.
                if (Paths == null)
                {
                    yield break;
                }

                foreach (string path in Paths)
                {
                    yield return path;
                }
            }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return EqualsInternal((WorkspaceItem) obj);
        }

        private bool EqualsInternal(WorkspaceItem other)
        {
            // This is an ordinal, case-sensitive comparison, so paths that differ only in letter
            // case are unequal.
            if (!string.Equals((string) _path, (string) other._path))
            {
                return false;
            }
            return string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            int hashCodeResult = _path != null ? _path.GetHashCode() : 0;
            return (hashCodeResult * 397) ^ (Name != null ? Name.GetHashCode() : 0);
        }
    }
}
