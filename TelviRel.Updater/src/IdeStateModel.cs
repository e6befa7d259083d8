/*
 * Installs signed IDE releases into a per-user directory tree and checks them afterwards. Stage
 * verifies a signed release envelope and its ZIP package, extracts the package into a uniquely
 * named staging folder under versions, writes a SHA-256 inventory, and moves the folder into place
 * under the envelope's hash. VerifyInstalled rereads that envelope and compares every installed
 * file with the cached package in the packages folder. The active version state lives in
 * active.json and is written through AtomicWrite. Callers can coordinate through the
 * activation.lock handle that Lock returns. SemVersion parses and orders semantic version strings.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelviRel.Updater;

/// <summary>
/// Save persists this record as active.json, and the State property reads it back.
/// </summary>
public sealed record InstallationState(string Current, string? Previous = null, string[]? Failed = null, string? Pending = null);
public sealed record SemVersion(System.Numerics.BigInteger Major, System.Numerics.BigInteger Minor, System.Numerics.BigInteger Patch, string[] Pre) : IComparable<SemVersion>
{
    /// <summary>
    /// The regex is anchored with \A and \z, so trailing text is rejected. Build metadata after '+'
    /// is matched but not stored, so 1.2.3+a and 1.2.3+b parse to equal versions.
    /// </summary>
    public static SemVersion Parse(string value)
    {
        var m=Regex.Match(value,@"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z");
        if(!m.Success||value.Length>128)throw new InvalidDataException("Invalid semantic version.");
        var pre=m.Groups[4].Success?m.Groups[4].Value.Split('.'):Array.Empty<string>();
        // Numeric prerelease identifiers may not have leading zeros: "alpha.01" throws, while
        // "alpha.0" and "0a" pass.
        if(pre.Any(x=>x.All(char.IsAsciiDigit)&&x.Length>1&&x[0]=='0'))throw new InvalidDataException("Invalid prerelease number.");
        return new(System.Numerics.BigInteger.Parse(m.Groups[1].Value),System.Numerics.BigInteger.Parse(m.Groups[2].Value),System.Numerics.BigInteger.Parse(m.Groups[3].Value),pre);
    }
    /// <summary>
    /// Core numbers are compared first. A version without a prerelease ranks above one with a
    /// prerelease, so 1.0.0-rc &lt; 1.0.0. Prerelease identifiers are then compared pairwise, and a
    /// shorter list that is a prefix of a longer one ranks lower.
    /// </summary>
    public int CompareTo(SemVersion? b)
    {
        if(b is null)return 1;
        foreach(var(a,c)in new[]{(Major,b.Major),(Minor,b.Minor),(Patch,b.Patch)}){var r=a.CompareTo(c);if(r!=0)return r;}
        if(Pre.Length==0||b.Pre.Length==0)return Pre.Length==b.Pre.Length?0:Pre.Length==0?1:-1;
        for(var i=0;i<Math.Min(Pre.Length,b.Pre.Length);i++){
            var an=Pre[i].All(char.IsAsciiDigit);var bn=b.Pre[i].All(char.IsAsciiDigit);
            // Two numeric identifiers compare by value, so "2" < "10". A numeric identifier ranks
            // below an alphanumeric one, so "1" < "beta". Otherwise the comparison is ordinal, so
            // "Beta" < "alpha".
            var r=an&&bn?System.Numerics.BigInteger.Parse(Pre[i]).CompareTo(System.Numerics.BigInteger.Parse(b.Pre[i])):an!=bn?an?-1:1:string.CompareOrdinal(Pre[i],b.Pre[i]);
            if(r!=0)return r;
        }
        return Pre.Length.CompareTo(b.Pre.Length);
    }
}
/// <summary>Filesystem layout and atomic self-contained IDE installation/activation.</summary>
public sealed class ManagedInstallation(string? root=null)
{
    public string Root{get;}=Path.GetFullPath(root??DefaultRoot);
    /// <summary>
    /// DoNotVerify returns the path even if the folder does not exist yet.
    /// </summary>
    public static string DefaultRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolderOption.DoNotVerify),"TelviRel","ide");
    public string Versions=>Path.Combine(Root,"versions");
    public string Launcher=>Path.Combine(Root,"launcher","TelviRel.Launcher"+(OperatingSystem.IsWindows()?".exe":""));
    /// <summary>
    /// The hash goes through ReleaseFormat.CheckHash before it is used as a folder name under
    /// versions.
    /// </summary>
    public string VersionDirectory(string hash){ReleaseFormat.CheckHash(hash);return Path.Combine(Versions,hash);}
    public InstallationState? State=>ReleaseFormat.Read<InstallationState>(File.ReadAllBytes(Path.Combine(Root,"active.json")));
    public IReadOnlyDictionary<string,string>? Trust=>ReleaseFormat.Read<Dictionary<string,string>>(File.ReadAllBytes(Path.Combine(Root,"ide-trust.json")));
    /// <summary>
    /// The bytes are flushed to disk in a sibling temp file, which is then moved over the target,
    /// so readers see either the old or the new content. The finally block removes the temp file
    /// only when the move did not happen.
    /// </summary>
    public static void AtomicWrite(string path,byte[] bytes){
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes);s.Flush(true);}
            File.Move(tmp,path,true);
        } finally {File.Delete(tmp);}
    }
    public void Save(InstallationState state)=>AtomicWrite(Path.Combine(Root,"active.json"),JsonSerializer.SerializeToUtf8Bytes(state,ReleaseFormat.Json));
    /// <summary>
    /// The lock file is created on first use. Shared callers open it read-only with FileShare.Read,
    /// so any number of them can coexist. An exclusive caller allows no sharing and fails while any
    /// other handle is open. The caller owns the returned stream and releases the lock by disposing
    /// it.
    /// </summary>
    public FileStream Lock(bool exclusive){
        Directory.CreateDirectory(Root);
        var p=Path.Combine(Root,"activation.lock");
        if(!File.Exists(p))using(new FileStream(p,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite)){}
        return new(p,FileMode.Open,exclusive?FileAccess.ReadWrite:FileAccess.Read,exclusive?FileShare.None:FileShare.Read);
    }
    public ReleaseManifest? Release(string hash,string rid)=>ReleaseFormat.VerifyRelease(File.ReadAllBytes(Path.Combine(VersionDirectory(hash),"ide-release.json")),Trust!,rid);
    public static async Task VerifyPackage(string package,ReleaseManifest manifest,CancellationToken token=default){
        await using var input=File.OpenRead(package);
        // The size is checked first, so the package is hashed only when its length already matches
        // the manifest.
        if(input.Length!=manifest.PackageSize||Convert.ToHexStringLower(await SHA256.HashDataAsync(input,token))!=manifest.PackageSha256)throw new InvalidDataException("IDE package differs from signed release.");
    }
    public static void Extract(string package,string destination,long expectedSize,CancellationToken token=default){
        // The destination must not exist. The catch below deletes it entirely on any failure,
        // including cancellation.
        if(Directory.Exists(destination)||File.Exists(destination))throw new IOException("Staging directory already exists.");
        Directory.CreateDirectory(destination);
        try{using var archive=ZipFile.OpenRead(package);
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            if(archive.Entries.Count>100000)throw new InvalidDataException("Too many ZIP entries.");
            foreach(var entry in archive.Entries){
                token.ThrowIfCancellationRequested();
                var raw=entry.FullName;bool dir=raw.EndsWith('/');var name=dir?raw[..^1]:raw;
                // An entry is rejected if its path has backslashes, colons, empty, "." or ".."
                // segments, segments ending in a dot or space, control characters, Windows device
                // names such as "nul.txt", or a rooted form. It is also rejected if it repeats an
                // earlier path, ignoring case.
                if(name.Length==0||name.Contains('\\')||name.Contains(':')||name.Split('/').Any(x=>Regex.IsMatch(x.Split('.')[0],@"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",RegexOptions.IgnoreCase)||x is ""or "."or ".."||x.EndsWith('.')||x.EndsWith(' ')||x.Any(char.IsControl))||Path.IsPathRooted(name)||!seen.Add(name))throw new InvalidDataException("Unsafe or duplicate ZIP path.");
                // The upper 16 bits of the external attributes hold a Unix mode. A type of 0 (no
                // Unix data) is accepted. Otherwise the type must be directory (0x4000) for
                // entries ending in '/' and regular file (0x8000) for all others.
                int mode=(entry.ExternalAttributes>>16)&0xffff;int type=mode&0xF000;if(type!=0&&type!=(dir?0x4000:0x8000))throw new InvalidDataException("Links and special ZIP files are forbidden.");
                var target=Path.Combine(destination,name.Replace('/',Path.DirectorySeparatorChar));
                if(dir)Directory.CreateDirectory(target);else{
                    // The running total is checked against the signed size before each file is
                    // written, so an oversized archive stops early. The streamed byte count is
                    // then checked against each entry's declared length.
                    total=checked(total+entry.Length);if(total>expectedSize)throw new InvalidDataException("ZIP exceeds signed unpacked size.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using(var input=entry.Open()){using var output=new FileStream(target,FileMode.CreateNew);
                        var buffer=new byte[65536];long actual=0;int r;while((r=input.Read(buffer))>0){token.ThrowIfCancellationRequested();actual+=r;if(actual>entry.Length)throw new InvalidDataException("ZIP entry exceeds declared size.");output.Write(buffer,0,r);} if(actual!=entry.Length)throw new InvalidDataException("Truncated ZIP entry.");}
                    // The permission bits are kept, and owner read and write are added: 0444
                    // becomes 0644, and 0755 stays 0755.
                    if(!OperatingSystem.IsWindows())File.SetUnixFileMode(target,(UnixFileMode)(mode&0x1ff|0x100|0x80));
                }
            }
            if(total!=expectedSize)throw new InvalidDataException("ZIP unpacked size mismatch.");
        } catch {Directory.Delete(destination,true);throw;}
    }
    public static long AvailableSpace(string path)=>new DriveInfo(Directory.Exists(path)?Path.GetFullPath(path):ExistingParent(path)).AvailableFreeSpace;
    /// <summary>
    /// This walks up to the nearest existing ancestor so DriveInfo can be asked about a path that
    /// has not been created yet. It throws once the root has been passed.
    /// </summary>
    static string ExistingParent(string path){
        var current=Path.GetFullPath(path);
        while(!Directory.Exists(current))current=Path.GetDirectoryName(current)??throw new IOException("No accessible installation filesystem.");
        return current;
    }
    public static void RequireSpace(ReleaseManifest manifest,long availableBytes,bool packageCached=false){
        // A fixed 128 MiB reserve is added. For example, unpacked 300 MiB plus an uncached 100 MiB
        // package needs 528 MiB.
        long reserve=128L*1024*1024,required=checked(manifest.UnpackedSize+(packageCached?0:manifest.PackageSize)+reserve);
        if(availableBytes<required)throw new IOException($"Not enough disk space: {Math.Ceiling(required/1048576.0):0} MiB required, {Math.Floor(availableBytes/1048576.0):0} MiB available on the installation filesystem. Free space there and retry.");
    }
    public async Task<string> Stage(string package,byte[] envelope,IReadOnlyDictionary<string,string> keys,string rid,CancellationToken token=default){
        // The release is identified by the hash of the signed envelope bytes, not the package
        // hash.
        var release=ReleaseFormat.VerifyRelease(envelope,keys,rid);var hash=ReleaseFormat.Hash(envelope);
        await VerifyPackage(package,release,token);
        var destination=VersionDirectory(hash);
        // An existing folder is verified instead of replaced.
        if(Directory.Exists(destination)){VerifyInstalled(hash,rid);return hash;}
        Directory.CreateDirectory(Versions);
        // The package is already on disk here, so only the unpacked size and the reserve are
        // required.
        RequireSpace(release,AvailableSpace(Root),true);
        // Staging inside versions keeps the later Directory.Move on the same filesystem.
        var stage=Path.Combine(Versions,".stage-"+Guid.NewGuid().ToString("N"));
        try{
            Extract(package,stage,release.UnpackedSize,token);
            foreach(var executable in new[]{"desktop/TelviRel.Desktop","cli/TelviRel.Cli","launcher/TelviRel.Launcher"}){
                var p=Path.Combine(stage,executable+(rid=="win-x64"?".exe":""));
                if(!File.Exists(p))throw new InvalidDataException("Incomplete IDE release: "+executable);
                // The execute bit is added only for the linux-x64 release on non-Windows hosts.
                // The win-x64 names carry ".exe" instead.
                if(rid=="linux-x64"&&!OperatingSystem.IsWindows())File.SetUnixFileMode(p,File.GetUnixFileMode(p)|UnixFileMode.UserExecute);
            }
            AtomicWrite(Path.Combine(stage,"ide-release.json"),envelope);
            var inventory=new Dictionary<string,string>();
	            foreach(var file in Directory.EnumerateFiles(stage,"*",SearchOption.AllDirectories)){token.ThrowIfCancellationRequested();using var input=File.OpenRead(file);inventory[Path.GetRelativePath(stage,file).Replace('\\','/')]=Convert.ToHexStringLower(SHA256.HashData(input));}
            AtomicWrite(Path.Combine(stage,"installed-files.json"),JsonSerializer.SerializeToUtf8Bytes(inventory,ReleaseFormat.Json));
            // If another process moved its copy into place first, that copy is verified and this
            // one is discarded by the finally block.
            try{Directory.Move(stage,destination);} catch(IOException) when(Directory.Exists(destination)){VerifyInstalled(hash,rid);} return hash;
        }finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
    }
    /// <summary>
    /// The installed files are checked against the cached package at packages/&lt;sha256&gt;.zip,
    /// not against installed-files.json. Each archive file must exist, must not be a reparse point,
    /// and must match in length and SHA-256.
    /// </summary>
    public void VerifyInstalled(string hash,string rid){
        var folder=VersionDirectory(hash);
        var env=File.ReadAllBytes(Path.Combine(folder,"ide-release.json"));
        if(ReleaseFormat.Hash(env)!=hash)throw new InvalidDataException("Installed release identity mismatch.");
        var release=ReleaseFormat.VerifyRelease(env,Trust!,rid)!;
        var package=Path.Combine(Root,"packages",release.PackageSha256+".zip");
        VerifyPackage(package,release).GetAwaiter().GetResult();
        using var archive=ZipFile.OpenRead(package);
        var expected=new HashSet<string>(StringComparer.Ordinal);
        foreach(var entry in archive.Entries.Where(x=>!x.FullName.EndsWith('/'))){var path=Path.Combine(folder,entry.FullName);expected.Add(entry.FullName);
            if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Installed release file missing or linked.");
            using var input=entry.Open();using var file=File.OpenRead(path);if(file.Length!=entry.Length||!SHA256.HashData(input).SequenceEqual(SHA256.HashData(file)))throw new InvalidDataException("Installed release file changed.");}
        // Apart from the envelope and the inventory, the set of files on disk must equal the
        // archive's file entries exactly, compared by ordinal path.
        var present=Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Select(p=>Path.GetRelativePath(folder,p).Replace('\\','/')).Where(p=>p!="ide-release.json"&&p!="installed-files.json").ToHashSet(StringComparer.Ordinal);
        if(!expected.SetEquals(present))throw new InvalidDataException("Uninventoried installed files.");
    }
}
