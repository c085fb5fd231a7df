/*
 * Checks that the runtime tree under args[0]/resources/bin/design-runtime matches its
 * manifest.json, whose SHA-256 must equal args[1]. Each path step is checked for reparse points,
 * then the tree is walked and its file list compared with the manifest's entries. After that,
 * every listed file's length and digest are checked in parallel. The exit code is 0 on a match, 2
 * when a link is found, and 1 for bad arguments, any mismatch or other errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

static class VerifyDesignRuntime
{
    [DataContract]
    sealed class Entry { [DataMember] public string path; [DataMember] public string sha256; [DataMember] public long bytes; }
    [DataContract]
    sealed class Manifest { [DataMember] public Entry[] integrity; }

    /// <summary>
    /// Hashes the stream from its current position to the end and returns the digest as uppercase
    /// hex with no dashes.
    /// </summary>
    static string Digest(Stream source)
    {
        using (var h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(source)).Replace("-", "");
    }
    sealed class UnsafeTree : IOException { public UnsafeTree(string message) : base(message) { } }

    static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new UnsafeTree("Unexpected reparse point");
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and fails on any reparse point, so links
    /// are never followed.
    /// </summary>
    static string[] Inventory(string root)
    {
        var paths = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
            foreach (var child in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new UnsafeTree("Unexpected link in runtime");
                if ((attributes & FileAttributes.Directory) != 0)
                    pending.Push(child);
                else
                    paths.Add(child.Substring(root.Length + 1).Replace('\\', '/'));
            }
        return paths.ToArray();
    }

    static int Main(string[] args)
    {
        try
        {
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            if (args.Length != 2) return 1;
            string root = Path.GetFullPath(args[0]);
            // Adds the extended-length prefix, so "\\srv\share\x" becomes "\\?\UNC\srv\share\x"
            // and "C:\x" becomes "\\?\C:\x".
            if (!root.StartsWith(@"\\?\", StringComparison.Ordinal)) root = root.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + root.Substring(2) : @"\\?\" + root;
            foreach (string part in new[] { "resources", "bin", "design-runtime" })
            {
                // Checks each ancestor before descending into it; the final directory is checked
                // after the loop.
                RejectLink(root);
                root = Path.Combine(root, part);
            }
            RejectLink(root);
            string[] actualPaths = Inventory(root);
            string manifestPath = Path.Combine(root, "manifest.json");
            RejectLink(manifestPath);
            Entry[] entries;
            using (var source = File.OpenRead(manifestPath))
            {
                if (!String.Equals(Digest(source), args[1], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Manifest digest differs");
                // Hashing read the stream to the end, so it is rewound before it is parsed.
                source.Position = 0;
                var formatter = new DataContractJsonSerializer(typeof(Manifest), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });
                entries = ((Manifest)formatter.ReadObject(source)).integrity;
            }
            var expectedPaths = new HashSet<string>(entries.Select(x => x.path), StringComparer.Ordinal);
            // A count below the entry total means duplicate paths, and Add fails if the manifest
            // lists itself. SetEquals then requires the disk files and the listed files to be
            // exactly the same set.
            if (expectedPaths.Count != entries.Length || !expectedPaths.Add("manifest.json") || !expectedPaths.SetEquals(actualPaths))
                throw new InvalidDataException("Runtime inventory differs");

            // Clamps the worker count to 4 through 12, so 2 cores give 4 workers and 32 give 12.
            int workers = Math.Min(12, Math.Max(4, Environment.ProcessorCount));
            Parallel.ForEach(entries, new ParallelOptions { MaxDegreeOfParallelism = workers }, entry =>
            {
                string file = Path.Combine(root, entry.path.Replace('/', '\\'));
                using (var source = File.OpenRead(file))
                {
                    // Length is compared first, so a size mismatch fails before the file is
                    // hashed.
                    if (source.Length != entry.bytes || !String.Equals(Digest(source), entry.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Runtime file mismatch: " + entry.path);
                }
            });
            return 0;
        }
        catch (UnsafeTree ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.GetBaseException().Message); return 1; }
    }
}
