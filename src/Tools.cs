using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
namespace Callavia {
/// <summary>Finds the outside programs and reads what Windows knows of the tools and the game.</summary>
public static class Tools {
    /// <summary>The process's PATH first, then the user's and the machine's as Windows stores them, so a tool that winget installed during this run is found.</summary>
    public static string Find(string name){
        foreach(var target in new[]{EnvironmentVariableTarget.Process,EnvironmentVariableTarget.User,EnvironmentVariableTarget.Machine})
            foreach(var entry in(Environment.GetEnvironmentVariable("PATH",target)??"").Split(Path.PathSeparator)){
                var dir=entry.Trim().Trim('"');if(dir.Length==0||dir.IndexOfAny(Path.GetInvalidPathChars())>=0)continue;
                var file=Path.Combine(dir,name);if(File.Exists(file))return Path.GetFullPath(file);
            }
        return null;
    }
    public static string Need(string name){return Find(name)??throw new FileNotFoundException("No se encontró "+name+". Instálalo desde Requisitos.");}
    private static string X86(params string[] parts){var root=Environment.GetEnvironmentVariable("ProgramFiles(x86)");return string.IsNullOrEmpty(root)?null:Path.Combine(new[]{root}.Concat(parts).ToArray());}
    public static string VsWhere=>X86("Microsoft Visual Studio","Installer","vswhere.exe");
    /// <summary>The newest Windows 10 SDK x64 bin folder that holds dxc.exe, or null.</summary>
    public static string Sdk(){
        var bin=X86("Windows Kits","10","bin");if(bin==null||!Directory.Exists(bin))return null;
        return Directory.GetDirectories(bin).Where(d=>File.Exists(Path.Combine(d,"x64","dxc.exe"))).OrderByDescending(d=>Version.TryParse(Path.GetFileName(d),out var v)?v:new Version()).Select(d=>Path.Combine(d,"x64")).FirstOrDefault();
    }
    public static string VCRuntime(){
        using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))using(var key=machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            return key!=null&&Convert.ToInt32(key.GetValue("Installed",0))==1?Convert.ToString(key.GetValue("Version")):null;
    }
    /// <summary>True only for an existing PE file whose machine is x64 (0x8664).</summary>
    public static bool Pe64(string path){
        if(string.IsNullOrEmpty(path)||!File.Exists(path))return false;
        using(var r=new BinaryReader(File.OpenRead(path))){var s=r.BaseStream;if(s.Length<64||r.ReadUInt16()!=0x5A4D)return false;s.Position=0x3C;var pe=r.ReadUInt32();
            if(pe>s.Length-6)return false;s.Position=pe;return r.ReadUInt32()==0x4550&&r.ReadUInt16()==0x8664;}
    }
    /// <summary>The --diagnose lines for the game: the executable and each file that Engine looks for beside it.</summary>
    public static IEnumerable<string> GameFiles(string exe){
        if(string.IsNullOrWhiteSpace(exe))return new[]{"Juego: ninguno seleccionado"};
        var dir=Path.GetDirectoryName(exe);
        return new[]{exe}.Concat(new[]{"shaders.rpf","XboxBvhBuilder.dll","amd_fidelityfx_upscaler_xbox.dll"}.Select(n=>Path.Combine(dir,n))).Select(f=>f+": "+(File.Exists(f)?new FileInfo(f).Length+" bytes":"falta")).ToList();
    }
    public static void ValidateGame(string exe){
        if(string.IsNullOrWhiteSpace(exe))throw new InvalidOperationException("Elige primero el ejecutable del juego.");
        if(!File.Exists(exe))throw new FileNotFoundException("No se encontró el juego: "+exe);
        if(!Pe64(exe))throw new InvalidDataException("El juego no es un ejecutable x64: "+exe);
    }
}
}
