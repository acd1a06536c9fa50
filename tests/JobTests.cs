/*
 * Drives Requirements and Engine against the Fake runner inside a scratch Machine. The tests
 * assert the parsed tool versions, the winget commands, the exact command sequence of a source
 * install, and what each operation leaves as the project's active version.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callavia;
using Xunit;
namespace LauncherTests {
[Collection("Machine")]
public class JobTests {
    private static readonly Project Ztrx=Project.All.First(p=>p.Id=="ztrx");
    private static readonly CancellationToken None=CancellationToken.None;

    [Fact] public async Task Scan_reads_the_tools_and_CheckUpdates_reads_winget(){
        using(var m=new Machine()){
            // The winget text is an upgrade table row whose columns are separated by two spaces. A
            // row with an available version gives Git an Upgrade; the later row without one clears
            // it.
            var req=new Requirements(m.Run,m.Store);m.Run.Winget="Git  Git.Git  2.45.1  2.46.0  winget\r\n";
            await req.CheckUpdates(None);
            // No Scan precedes this, so CheckUpdates must also read every tool.
            Assert.All(req.Items,d=>Assert.True(d.Ready,d.Name));
            // The MSVC line takes its SDK version from the dxc path that Machine creates, and the
            // last value comes from the runtime registry key.
            Assert.Equal(new[]{"git version 2.45.1.windows.1","rustup 1.27.1 (54dd3d00f 2024-04-24)","MSVC detectado · SDK 10.0.22621.0","v14.40.33810.00"},req.Items.Select(d=>d.Version));
            Assert.Equal("Microsoft.VisualStudio.2022.BuildTools",req.Items.Single(d=>d.Id=="cpp").Package);
            Assert.Equal("2.46.0",req.Items.Single(d=>d.Id=="git").Upgrade);
            m.Run.Winget="Git  Git.Git  2.45.1  winget\r\n";await req.CheckUpdates(None);
            Assert.Null(req.Items.Single(d=>d.Id=="git").Upgrade);
        }
    }

    [Fact] public async Task Requirements_Install_runs_winget_and_rescans(){
        using(var m=new Machine(vcRuntime:false)){
            var req=new Requirements(m.Run,m.Store);await req.Scan(None);var vc=req.Items.Single(d=>d.Id=="vc");Assert.False(vc.Ready);
            m.Run.WingetCode=3010;
            // With winget's exit code set to 3010, the install must fail with a message containing
            // "reiniciar".
            Assert.Contains("reiniciar",(await Assert.ThrowsAsync<InvalidOperationException>(()=>req.Install(vc,None))).Message);
            m.Run.WingetCode=0;await req.Install(vc,None);
            Assert.Equal("winget install --id Microsoft.VCRedist.2015+.x64 --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity --silent",m.Run.Calls.Last(c=>c.StartsWith("winget")));
            // Fake's winget install writes the runtime key, so the rescan after a successful
            // install finds vc ready.
            Assert.True(req.Items.Single(d=>d.Id=="vc").Ready);
        }
    }

    [Fact] public async Task Install_builds_HEAD_from_source_and_activates_it(){
        using(var m=new Machine()){
            var engine=new Engine(m.Store,m.Run,s=>{});
            // The 64 requested jobs must reach cargo as --jobs 32.
            await engine.Install(Ztrx,new Options{BuildJobs=64},None);
            // Paths under the data root are recorded with "~". The toolchain's 1.78.0 is the
            // channel that Fake's checkout writes to rust-toolchain.toml.
            var src=Path.Combine("~","sources","ztrx");var sha=m.Run.Sha;const string t="1.78.0-x86_64-pc-windows-msvc";
            // After the first three calls the order is asserted exactly: resolve HEAD, create and
            // check the clone, require a clean tree, fetch and check out only that commit, prepare
            // the toolchain, build, then probe the built victory with --help and config.
            Assert.Equal(new[]{
                "git ls-remote "+Ztrx.Url+" HEAD","git init "+src,"git -C "+src+" remote add origin "+Ztrx.Url,"git -C "+src+" remote get-url origin",
                "git -C "+src+" status --porcelain --untracked-files=no","git -C "+src+" rev-parse --verify HEAD","git -C "+src+" fetch --depth 1 origin "+sha,"git -C "+src+" checkout --detach "+sha,
                "rustup component list --installed --toolchain "+t,"rustup toolchain install "+t+" --profile minimal --component rustfmt --component clippy --target x86_64-pc-windows-msvc",
                "cargo build --locked --target x86_64-pc-windows-msvc -p victory --jobs 32 --release","victory --help","victory config"},m.Run.Calls.Skip(3));
            var active=m.Store.Get(Ztrx).Active;
            Assert.Equal(sha,active.Commit);Assert.True(m.Store.Available(active));m.Store.Verify(active);Assert.NotNull(active.PlayScriptHash);
        }
    }

    [Theory,InlineData("origin"),InlineData("changes"),InlineData("help")]
    public async Task Install_refuses_a_foreign_origin_local_changes_and_a_changed_interface(string fault){
        using(var m=new Machine()){
            // An existing .git skips init and remote add, so get-url returns the foreign origin.
            if(fault=="origin"){Directory.CreateDirectory(m.Store.PathOf("sources","ztrx",".git"));m.Run.Origin="https://github.com/someone/else";}
            if(fault=="changes")m.Run.Status=" M src/main.rs\n";
            if(fault=="help")m.Run.Help="Usage: victory run";
            var e=await Assert.ThrowsAnyAsync<Exception>(()=>new Engine(m.Store,m.Run,s=>{}).Install(Ztrx,new Options(),None));
            Assert.Contains(fault=="origin"?"no coincide":fault=="changes"?"cambios locales":"interfaz",e.Message);
            // Origin and local changes are checked before any fetch. The interface check comes
            // only after the build, so only the help case fetches.
            Assert.Equal(fault=="help",m.Run.Calls.Any(c=>c.Contains(" fetch ")));
            Assert.Null(m.Store.Get(Ztrx).Active);
        }
    }

    [Fact] public async Task Install_of_7900_XTX_without_the_bundle_reports_an_incomplete_copy(){
        using(var m=new Machine()){
            var e=await Assert.ThrowsAsync<IOException>(()=>new Engine(m.Store,m.Run,s=>{}).Install(Project.All.Single(p=>p.IsXtx),new Options(),None));
            // No call was made, so the copy check happens before any tool runs.
            Assert.Contains("incompleta",e.Message);Assert.Empty(m.Run.Calls);
        }
    }

    [Fact] public async Task Import_activates_an_external_build(){
        using(var m=new Machine()){
            var exe=Machine.Pe(Path.Combine(m.Root,"mine","victory.exe"));
            await new Engine(m.Store,m.Run,s=>{}).Import(Ztrx,exe,None);
            var active=m.Store.Get(Ztrx).Active;
            // The active Exe is the imported path itself.
            Assert.True(active.External);Assert.Null(active.Commit);Assert.Equal(exe,active.Exe);m.Store.Verify(active);
        }
    }

    [Fact] public async Task Warm_passes_the_shaders_the_game_and_the_present_DLLs_to_translate(){
        using(var m=new Machine()){
            var exe=Machine.Pe(m.Store.PathOf("versions","ztrx","v","victory.exe"));
            m.Store.Activate(Ztrx,new BuildVersion{Directory=Path.GetDirectoryName(exe),Exe=exe,ExeHash=Store.Hash(exe)});
            var game=Machine.Pe(Path.Combine(m.Root,"game","game.exe"));var dir=Path.GetDirectoryName(game);
            foreach(var f in new[]{"shaders.rpf","XboxBvhBuilder.dll"})Machine.Write(Path.Combine(dir,f),"x");
            await new Engine(m.Store,m.Run,s=>{}).Warm(Ztrx,new Options{GameExe=game},None);
            // Single requires exactly one runner call. Its arguments are the shader archive, the
            // game, then each listed DLL present beside it.
            Assert.Equal("victory translate "+Path.Combine(dir,"shaders.rpf")+" "+game+" "+Path.Combine(dir,"XboxBvhBuilder.dll"),m.Run.Calls.Single());
        }
    }
}
}
