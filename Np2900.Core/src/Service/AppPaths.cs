using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Np2900.Core.Service;

/// <summary>
/// One folder for the whole machine, under the common application data folder: every user's
/// app and the spooler's pipes write there, so the install makes it writable for Everyone.
/// </summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LANTEBEX", "NP2900");

    /// <summary>Documents spooled and not printed yet.</summary>
    public static string IncomingDir => Path.Combine(Root, "incoming");

    /// <summary>Documents that printed right through.</summary>
    public static string DoneDir => Path.Combine(Root, "done");

    public static string LogDir => Path.Combine(Root, "log");

    /// <summary>The printer book.</summary>
    public static string PrintersFile => Path.Combine(Root, "printer.conf");

    public static string JobsFile => Path.Combine(Root, "jobs.jsonl");

    public static string ConfigFile => Path.Combine(Root, "config.json");

    /// <summary>The name of printer <paramref name="n"/>'s pipe.</summary>
    public static string PipeName(int n) => $"NP2900-{n}";

    /// <summary>Printer <paramref name="n"/>'s pipe as a path: the local port its Windows queue prints to.</summary>
    public static string PipePort(int n) => @"\\.\pipe\" + PipeName(n);

    /// <summary>The Windows queue of printer <paramref name="n"/>: "LANTEBEX NP2900", then "LANTEBEX NP2900 2"…</summary>
    public static string QueueName(int n) => n == 1 ? "LANTEBEX NP2900" : $"LANTEBEX NP2900 {n}";

    public static void EnsureDirectories()
    {
        foreach (var d in new[] { Root, IncomingDir, DoneDir, LogDir })
            Directory.CreateDirectory(d);
    }

    /// <summary>Lets every user of the machine change the files under <see cref="Root"/>.</summary>
    [SupportedOSPlatform("windows")]
    public static void GrantEveryoneModify()
    {
        var dir = new DirectoryInfo(Root);
        var acl = dir.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            FileSystemRights.Modify | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        dir.SetAccessControl(acl);
    }
}
