/*
 * Holds the plain data shapes that the launcher serializes and passes around. Store saves each
 * project's Installation, with its active BuildVersion, as JSON, and the game child looks up
 * Project.All by Id.
 */
using System;
using System.Collections.Generic;
namespace Callavia {
// Settings saved as settings.json in the data folder; --diagnose and the game child read the same file.
public sealed class Options { public string GameExe { get; set; } public int BuildJobs { get; set; } = Environment.ProcessorCount; }
public sealed class Project {
    public string Id { get; set; } public string Name { get; set; }
    /// <summary>"owner/name" for the GitHub API and the messages; these addresses are placeholders.</summary>
    public string Repo { get; set; } public string Url { get; set; }
    public bool IsXtx => Id=="7900xtx"; public bool IsFox => Id=="fox";
    /// <summary>
    /// Repo is derived from the id, so id "fox" gives "fox/victory", and Url prefixes that with the
    /// GitHub site.
    /// </summary>
    private static Project Of(string id,string name){var repo=id+"/victory";return new Project{Id=id,Name=name,Repo=repo,Url="https://github.com/"+repo};}
    /// <summary>
    /// GameSession.Child picks from this list with First by Id, which throws when no entry matches.
    /// </summary>
    public static readonly IReadOnlyList<Project> All=new[]{Of("ztrx","ztrx"),Of("7900xtx","7900 XTX"),Of("fox","Fox")};
}
public sealed class Dependency { public string Id { get; set; } public string Name { get; set; } public string Description { get; set; } public string Package { get; set; } public bool Ready { get; set; } public string Version { get; set; } public string Error { get; set; } public string Upgrade { get; set; } }
/// <summary>
/// Store.Verify compares ExeHash and PlayScriptHash with fresh file hashes; a null PlayScriptHash
/// skips the script check.
/// </summary>
public sealed class BuildVersion { public string Directory { get; set; } public string Exe { get; set; } public string Commit { get; set; } public string ExeHash { get; set; } public string PlayScriptHash { get; set; } public string Installed { get; set; } public bool External { get; set; } }
public sealed class Installation { public BuildVersion Active { get; set; } }
}
