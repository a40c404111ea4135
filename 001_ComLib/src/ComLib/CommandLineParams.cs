using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    /// <summary>
    /// Sent across the service boundary as a data contract, so renaming or removing a member breaks
    /// the other side.
    /// </summary>
    [DataContract]
    public class CommandLineParams
    {
        /// <summary>
        /// Path to the executable file. Can be any executable - e.g. it could be executable.cmd.
        /// </summary>
        [DataMember]
        [NotNull]
        public string FileName { get; set; }

        /// <summary>
        /// Arguments for the executable. One string, you can escape " with \.
        /// </summary>
        [DataMember]
        public string Args { get; set; }

        /// <summary>
        /// Null leaves the working directory unset.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public string WorkingDirectory { get; set; }
    }
}
