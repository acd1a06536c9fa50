/*
 * Gives each test a scratch machine: a temporary root holding empty tool files, PATH and
 * ProgramFiles(x86) pointed into it, an optional VC runtime registry key, and a Store under data.
 * Dispose restores both variables, deletes the key and removes the root. Fake answers every tool
 * call from a few settable fields and records each call as the tool's name plus its arguments, so
 * tests can assert the exact commands. The environment and the registry are process-wide, so the
 * collection runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callavia;
using Microsoft.Win32;
using Xunit;
namespace LauncherTests {
/// <summary>Tests that change the process's environment or the registry run here, one at a time and alone.</summary>
[CollectionDefinition("Machine",DisableParallelization=true)] public class MachineCollection {}

/// <summary>A scratch Windows for one test: tools on PATH, Visual Studio and the SDK under ProgramFiles(x86), the VC runtime key, a data folder.</summary>
public sealed class Machine : IDisposable {
    public const string VcKey=@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    public readonly string Root=Path.Combine(Path.GetTempPath(),"callavia-"+Guid.NewGuid().ToString("N"));
    public readonly Store Store; public readonly Fake Run=new Fake();
    /// <summary>
    /// Field initializers run before the constructor changes the variables, so these are the values
    /// Dispose puts back.
    /// </summary>
    private readonly string path=Environment.GetEnvironmentVariable("PATH"),x86=Environment.GetEnvironmentVariable("ProgramFiles(x86)");
    public Machine(bool vcRuntime=true){
        // Fake replaces this root with "~" in every recorded call.
        Store=new Store(Path.Combine(Root,"data"));Run.Root=Store.Root;
        // Only the files' existence matters here. The dxc path carries the SDK version
        // 10.0.22621.0 that JobTests expects.
        foreach(var f in new[]{"bin/git.exe","bin/rustup.exe","bin/cargo.exe","bin/winget.exe","x86/Microsoft Visual Studio/Installer/vswhere.exe","x86/Windows Kits/10/bin/10.0.22621.0/x64/dxc.exe"})Write(Path.Combine(Root,f),"");
        // Prepending puts the scratch tools ahead of any others on PATH.
        Environment.SetEnvironmentVariable("PATH",Path.Combine(Root,"bin")+Path.PathSeparator+path);Environment.SetEnvironmentVariable("ProgramFiles(x86)",Path.Combine(Root,"x86"));
        if(vcRuntime)SetVcRuntime();
    }
    /// <summary>
    /// Static so that Fake's winget install can create the key too.
    /// </summary>
    public static void SetVcRuntime(){using(var k=Registry.LocalMachine.CreateSubKey(VcKey)){k.SetValue("Installed",1);k.SetValue("Version","v14.40.33810.00");}}
    public static void Write(string file,string text){Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllText(file,text);}
    /// <summary>A file whose PE header names the given machine: 0x8664 is x64, 0x14C is x86.</summary>
    public static string Pe(string file,ushort machine=0x8664){var b=new byte[256];b[0]=(byte)'M';b[1]=(byte)'Z';b[0x3C]=0x80;b[0x80]=(byte)'P';b[0x81]=(byte)'E';BitConverter.GetBytes(machine).CopyTo(b,0x84);Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllBytes(file,b);return file;}
    public void Dispose(){
        Environment.SetEnvironmentVariable("PATH",path);Environment.SetEnvironmentVariable("ProgramFiles(x86)",x86);
        // With false, a missing key is not an error. A root that can't be deleted is left behind.
        Registry.LocalMachine.DeleteSubKeyTree(VcKey,false);
        try{Directory.Delete(Root,true);}catch(IOException){}
    }
}

/// <summary>Stands in for git, rustup, cargo, winget, vswhere and victory.exe: records each call and answers, and writes, as they would.</summary>
public sealed class Fake : IRunner {
    public string Root; public readonly List<string> Calls=new List<string>();
    /// <summary>
    /// Origin stays null until remote add runs, and until then get-url exits with 2. An empty
    /// Status reads as a clean tree.
    /// </summary>
    public string Sha=new string('c',40),Origin,Status="",Help="Usage: victory <run|translate|shaders|config>",Winget="";public int WingetCode;
    public Task<RunResult> Run(string file,string[] args,string directory,Dictionary<string,string> env,CancellationToken ct,int timeoutSeconds){
        // The call is recorded before it is answered, so failing calls appear too.
        var a=string.Join(" ",args);Calls.Add((Path.GetFileNameWithoutExtension(file)+" "+a).Replace(Root,"~"));
        string output="";var code=0;
        switch(Path.GetFileNameWithoutExtension(file)){
            case "git":
                if(a=="--version")output="git version 2.45.1.windows.1";
                else if(args[0]=="ls-remote")output=Sha+"\tHEAD\n";
                else if(args[0]=="init")Directory.CreateDirectory(Path.Combine(args[1],".git"));
                else if(a.Contains("remote add origin"))Origin=args.Last();
                else if(a.Contains("get-url")){if(Origin==null)code=2;else output=Origin+"\n";}
                else if(a.Contains("status"))output=Status;
                else if(a.Contains("rev-parse"))code=128;
                else if(a.Contains("checkout")){Machine.Write(Path.Combine(args[1],"rust-toolchain.toml"),"[toolchain]\nchannel = \"1.78.0\"\n");Machine.Write(Path.Combine(args[1],"scripts","play.ps1"),"param($Game)");}
                break;
            case "rustup":if(a=="--version")output="rustup 1.27.1 (54dd3d00f 2024-04-24)";break;
            // Needs CARGO_TARGET_DIR in the passed environment. It writes an x64 image into the
            // diag or release folder.
            case "cargo":Machine.Pe(Path.Combine(env["CARGO_TARGET_DIR"],"x86_64-pc-windows-msvc",args.Contains("diag")?"diag":"release","victory.exe"));break;
            case "vswhere":output="[{\"installationPath\":\"C:\\\\BuildTools\",\"productId\":\"Microsoft.VisualStudio.Product.BuildTools\",\"catalog\":{\"productLineVersion\":\"17\"}}]";break;
            // Any install writes the VC runtime key, whatever the package and even when WingetCode
            // is non-zero.
            case "winget":output=Winget;code=WingetCode;if(args[0]=="install")Machine.SetVcRuntime();break;
            case "victory":
                if(a=="--help")output=Help;
                else if(a=="config")output=string.Join("\n",new[]{"game_dir","cache_dir","data_dir"}.Select(k=>k+": "+env["VICTORY_"+k.ToUpperInvariant()]+(k=="game_dir"&&!Directory.Exists(env["VICTORY_GAME_DIR"])?"  (does not exist)":"")));
                break;
        }
        return Task.FromResult(new RunResult{Code=code,Output=output});
    }
}
}
