/*
 * Detects and installs the build prerequisites: Git, rustup, an MSVC toolchain with a Windows SDK,
 * and the x64 Visual C++ runtime. Scan probes each tool locally and replaces Items with a fresh
 * list. CheckUpdates and Install both rescan, so callers read Items only after one of them
 * finishes. Installs go through WinGet, except that an existing Visual Studio instance is changed
 * through its own setup.exe with elevation. Prepare scans once, then installs each dependency that
 * is not ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;
namespace Callavia {
public sealed class Requirements {
    private readonly IRunner runner; private readonly Store store;
    public List<Dependency> Items=new List<Dependency>();
    /// <summary>
    /// Set by Scan; both are null when vswhere is absent or finds no instance with the x64 VC
    /// tools.
    /// </summary>
    public string VsPath,VsPackage;
    public Requirements(IRunner r,Store s){runner=r;store=s;}
    public async Task Scan(CancellationToken ct){var list=new List<Dependency>();
        foreach(var d in new[]{new Dependency{Id="git",Name="Git",Description="Descarga y compara los repositorios originales",Package="Git.Git"},new Dependency{Id="rust",Name="Rust / rustup",Description="Instala automáticamente el Rust fijado por cada proyecto",Package="Rustlang.Rustup"}}){
            var exe=Tools.Find(d.Id=="git"?"git.exe":"rustup.exe");
            // The version is the first line of the --version output, and Ready needs exit code 0.
            // Cancellation propagates; any other failure is kept in Error, leaving Ready false.
            if(exe!=null){try{var r=await runner.Run(exe,new[]{"--version"},store.Root,null,ct,20);d.Ready=r.Code==0;d.Version=r.Output.Trim().Split('\n').FirstOrDefault();}catch(OperationCanceledException){throw;}catch(Exception e){d.Error=e.Message;}}
            list.Add(d);}
        // Reset first so values from an earlier scan cannot outlive a removed instance.
        VsPath=null;VsPackage=null;
        // The package ID is built from the line version mapped to a year plus the last segment of
        // productId, e.g. "17" with "Microsoft.VisualStudio.Product.BuildTools" gives
        // Microsoft.VisualStudio.2022.BuildTools.
        if(File.Exists(Tools.VsWhere)){var r=await runner.Run(Tools.VsWhere,new[]{"-latest","-products","*","-requires","Microsoft.VisualStudio.Component.VC.Tools.x86.x64","-format","json","-utf8"},store.Root,null,ct,20);if(r.Code==0){var items=new JavaScriptSerializer().DeserializeObject(r.Output) as object[];if(items!=null&&items.Length>0){var j=(Dictionary<string,object>)items[0];VsPath=Convert.ToString(j["installationPath"]);var catalog=j.ContainsKey("catalog")?j["catalog"] as Dictionary<string,object>:null;if(catalog!=null&&catalog.ContainsKey("productLineVersion")&&j.ContainsKey("productId")){var ver=Convert.ToString(catalog["productLineVersion"]);if(ver=="18")ver="2026";else if(ver=="17")ver="2022";else if(ver=="16")ver="2019";VsPackage="Microsoft.VisualStudio."+ver+"."+Convert.ToString(j["productId"]).Split('.').Last();}}}}
        // Ready needs both a detected instance and an SDK; with no instance, the Build Tools
        // package is the install target.
        list.Add(new Dependency{Id="cpp",Name="C++ + Windows SDK",Description="MSVC x64, cabeceras, librerías y compilador de shaders",Package=VsPackage??"Microsoft.VisualStudio.2022.BuildTools",Ready=VsPath!=null&&Tools.Sdk()!=null,Version=VsPath==null?"Falta compilador MSVC":Tools.Sdk()!=null?"MSVC detectado · SDK "+Path.GetFileName(Path.GetDirectoryName(Tools.Sdk())):"Falta Windows SDK con DXC"});
        var vc=Tools.VCRuntime();list.Add(new Dependency{Id="vc",Name="Visual C++ Runtime x64",Description="Bibliotecas de ejecución de Microsoft",Package="Microsoft.VCRedist.2015+.x64",Ready=vc!=null,Version=vc});Items=list;
    }
    public async Task CheckUpdates(CancellationToken ct){await Scan(ct);string winget=Tools.Need("winget.exe");
        // After the package ID, the first token is the installed version and the second is an
        // available version, which may not be "winget". A row like "Git.Git 2.41.0 winget"
        // therefore fails to match, and Upgrade becomes null.
        foreach(var d in Items.Where(x=>x.Ready)){var r=await runner.Run(winget,new[]{"list","--id",d.Package,"--exact","--source","winget","--accept-source-agreements","--disable-interactivity"},store.Root,null,ct,90);var m=Regex.Match(r.Output,Regex.Escape(d.Package)+@"[ \t]+(\S+)[ \t]+(?!winget\b)(\S+)(?:[ \t]+winget)?[ \t]*\r?$",RegexOptions.IgnoreCase|RegexOptions.Multiline);
            // On a failed query, Upgrade keeps its previous value and only Error is set.
            if(r.Code==0){d.Upgrade=m.Success?m.Groups[2].Value:null;d.Error=null;}else d.Error="No se pudo consultar este paquete en WinGet. La detección local se conserva.";}
    }
    /// <summary>
    /// An existing instance is changed through the setup.exe that sits beside vswhere instead of
    /// through WinGet.
    /// </summary>
    public async Task Install(Dependency d,CancellationToken ct){if(d.Id=="cpp"&&VsPath!=null){string setup=Path.Combine(Path.GetDirectoryName(Tools.VsWhere),"setup.exe");if(!File.Exists(setup)) throw new IOException("No se encontró el instalador de Visual Studio.");
            // The workload depends on the product: a Build Tools package gets VCTools, and any
            // other gets NativeDesktop.
            string workload=VsPackage!=null&&VsPackage.EndsWith("BuildTools")?"Microsoft.VisualStudio.Workload.VCTools":"Microsoft.VisualStudio.Workload.NativeDesktop";
            var args=d.Ready?new[]{"update","--installPath",VsPath,"--passive","--norestart"}:new[]{"modify","--installPath",VsPath,"--add",workload,"--add","Microsoft.VisualStudio.Component.VC.Tools.x86.x64","--add","Microsoft.VisualStudio.Component.Windows11SDK.26100","--includeRecommended","--passive","--norestart"};
            await Elevated(setup,args,ct);}
        else{var args=new List<string>{d.Ready?"upgrade":"install","--id",d.Package,"--exact","--source","winget","--accept-package-agreements","--accept-source-agreements","--disable-interactivity"};
            if(d.Id=="cpp"){args.Add("--override");args.Add("--wait --passive --norestart --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended");}else args.Add("--silent");
            // These exit codes end with a restart message. One further code skips Ensure, and the
            // rescan below then decides success.
            var r=await runner.Run(Tools.Need("winget.exe"),args.ToArray(),store.Root,null,ct,0);if(r.Code==3010||r.Code==1641||r.Code==unchecked((int)0x8A150109))throw new InvalidOperationException("El instalador solicita reiniciar Windows. Reinicia y vuelve a abrir CALLAVIA.");if(r.Code!=unchecked((int)0x8A15002B))r.Ensure(d.Name);}
        // Success is judged by a fresh scan, not by the installer's exit code alone.
        await Scan(ct);if(!Items.First(x=>x.Id==d.Id).Ready)throw new InvalidOperationException(d.Name+" aún no pasa la comprobación. Puede requerir reiniciar Windows; revisa el registro.");
    }
    /// <summary>
    /// Shell execute with the runas verb requests elevation. The exit is polled every 500 ms, and
    /// the token is checked only before start and after exit.
    /// </summary>
    private static async Task Elevated(string file,string[] args,CancellationToken ct){ct.ThrowIfCancellationRequested();var start=new ProcessStartInfo(file,Runner.Arguments(args)){UseShellExecute=true,Verb="runas"};using(var p=Process.Start(start)){while(!p.HasExited)await Task.Delay(500);if(p.ExitCode==3010||p.ExitCode==1641)throw new InvalidOperationException("Visual Studio solicita reiniciar Windows.");if(p.ExitCode!=0)throw new InvalidOperationException("Visual Studio terminó con código "+p.ExitCode);}ct.ThrowIfCancellationRequested();}
    /// <summary>
    /// ToArray snapshots the list because each Install rescans and replaces Items.
    /// </summary>
    public async Task Prepare(CancellationToken ct){await Scan(ct);foreach(var d in Items.Where(x=>!x.Ready).ToArray())await Install(d,ct);}
}
}
