/*
 * Immutable description of one mod package: its namespace, name, version, expected SHA-256
 * checksum and kind. Id joins namespace and name with a hyphen, and Url builds the
 * version-specific download address from the same three parts.
 */
namespace SilkenPantheon.Launcher {
    internal sealed class Package {
        public Package(string ns, string name, string version, string sha256, PackageKind kind) {
            Namespace = ns;
            Name = name;
            Version = version;
            Sha256 = sha256;
            Kind = kind;
        }

        public string Namespace { get; }
        public string Name { get; }
        public string Version { get; }
        public string Sha256 { get; }
        public PackageKind Kind { get; }
        public string Id => Namespace + "-" + Name;
        public string Url => "https://thunderstore.io/package/download/" + Namespace + "/" + Name + "/" + Version + "/";
    }
}
