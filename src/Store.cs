using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace Callavia {
/// <summary>The data folder: settings, sources, builds, installed versions and the active version of each project.</summary>
public sealed class Store {
    public readonly string Root;
    public Store(string data){Root=Path.GetFullPath(data);Directory.CreateDirectory(Root);}
    public string PathOf(params string[] parts){return Path.Combine(new[]{Root}.Concat(parts).ToArray());}
    public T Read<T>(string path,Func<T> fallback){return File.Exists(path)?new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path,Encoding.UTF8)):fallback();}
    public void Write(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,new JavaScriptSerializer().Serialize(value),new UTF8Encoding(false));}
    /// <summary>Lowercase hex SHA-256 of the file, or null when it is absent.</summary>
    public static string Hash(string path){if(!File.Exists(path))return null;using(var sha=SHA256.Create())using(var f=File.OpenRead(path))return string.Concat(sha.ComputeHash(f).Select(b=>b.ToString("x2")));}
    private string InstallationPath(Project p){return PathOf("installations",p.Id+".json");}
    public Installation Get(Project p){return Read(InstallationPath(p),()=>new Installation());}
    public void Activate(Project p,BuildVersion v){var i=Get(p);i.Active=v;Write(InstallationPath(p),i);}
    public bool Available(BuildVersion v){return v!=null&&File.Exists(v.Exe);}
    /// <summary>Refuses to run a version whose executable or play.ps1 changed after it was installed.</summary>
    public void Verify(BuildVersion v){
        if(v==null)throw new InvalidOperationException("No hay ninguna versión instalada de este proyecto. Instálala primero.");
        if(Hash(v.Exe)!=v.ExeHash)throw new IOException("El ejecutable instalado cambió después de la instalación. Reinstala el proyecto.");
        if(v.PlayScriptHash!=null&&Hash(Path.Combine(v.Directory,"scripts","play.ps1"))!=v.PlayScriptHash)throw new IOException("play.ps1 cambió después de la instalación. Reinstala el proyecto.");
    }
}
}
