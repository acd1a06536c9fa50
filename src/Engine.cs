/*
 * Installs, checks and launches builds of a project's victory executable. Install either copies a
 * hash-checked bundled build or builds from source: it resolves the remote HEAD commit, fetches it
 * into a per-project git checkout, prepares the pinned Rust toolchain, runs cargo, and copies the
 * output into a new versions folder. That folder is probed with --help and config before
 * Store.Activate records it. Play hands off to GameSession.Run, and PlayInSession and
 * LaunchVerified re-verify the active build, rewrite the config through EnvironmentFor and start
 * the executable directly, with FoxProfile settings, or through a copied PowerShell script. Warm
 * and Import reuse the same Store, and all external processes go through the injected IRunner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Web=System.Web.Script.Serialization;

namespace Callavia {
    public sealed class Engine {
        /// <summary>
        /// stage receives user-facing progress text and is called before each slow step; runner
        /// runs every git, rustup, cargo, victory and PowerShell process.
        /// </summary>
        public readonly Store Store; private readonly IRunner runner; private readonly Action<string> stage;
        public readonly Requirements Requirements;
        /// <summary>
        /// When set, this replaces Remote entirely and its result skips the 40-hex check, but
        /// Install still takes sha.Substring(0,12), so it must return at least 12 characters.
        /// </summary>
        public Func<Project,CancellationToken,Task<string>> RemoteOverride;
        /// <summary>
        /// Commit recorded for the bundled build; its first 12 characters start that build's
        /// version folder name.
        /// </summary>
        public const string XtxCommit="f249fe05458ffaadd4b2a6e479a9cf902a377420";
        public Engine(Store s,IRunner r,Action<string> progress){Store=s;runner=r;stage=progress;Requirements=new Requirements(r,s);}
        /// <summary>
        /// Prefers git ls-remote when git.exe is found and otherwise falls back to the GitHub
        /// commits API; either way only a 40-character lowercase hex sha is returned.
        /// </summary>
        public async Task<string> Remote(Project p,CancellationToken ct){
            if(RemoteOverride!=null)return await RemoteOverride(p,ct);
            var git=Tools.Find("git.exe");
            if(git!=null) {
                var r=await runner.Run(git,new[]{"ls-remote",p.Url,"HEAD"},Store.Root,null,ct,60);r.Ensure("Consultar GitHub");
                // The multiline pattern keeps only the line whose ref is exactly HEAD, so other
                // refs are ignored and an abbreviated or uppercase sha fails the match.
                var sha=System.Text.RegularExpressions.Regex.Match(r.Output,@"(?m)^([0-9a-f]{40})\s+HEAD\s*$");
                if(!sha.Success)throw new InvalidDataException("GitHub no devolvió un commit válido de HEAD.");
                return sha.Groups[1].Value;
            }
            // This sets the process-wide protocol for every later ServicePointManager connection,
            // not just this request.
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
            // The GitHub API rejects requests without a User-Agent, so one is added before the
            // GET.
            using(var client=new HttpClient{Timeout=TimeSpan.FromSeconds(30)}){client.DefaultRequestHeaders.UserAgent.ParseAdd("CallaviaLauncher/1.0");using(var response=await client.GetAsync("https://api.github.com/repos/"+p.Repo+"/commits/HEAD",ct)){response.EnsureSuccessStatusCode();
                // A response without a "sha" key throws from the dictionary lookup; a present but
                // malformed value is rejected by the pattern.
                var ser=new Web.JavaScriptSerializer();var o=ser.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());var r=Convert.ToString(o["sha"]);if(!System.Text.RegularExpressions.Regex.IsMatch(r,@"^[0-9a-f]{40}$"))throw new InvalidDataException("Respuesta de GitHub no válida.");return r;}}
        }
        /// <summary>
        /// Lays the bundle out like a diag build, with target/diag/victory.exe and
        /// scripts/play.ps1, so it matches the layout Install produces for these projects.
        /// </summary>
        public async Task InstallIncluded(Project p,Options options,CancellationToken ct){
            if(!p.IsXtx)throw new ArgumentException("Proyecto sin copia incluida.");
            var bundle=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Incluidos","7900xtx");
            var binary=Path.Combine(bundle,"victory.exe");var script=Path.Combine(bundle,"play.ps1");
            // Both shipped files must equal fixed hashes before anything is copied. LICENSE and
            // README.md are copied later without a check, and File.Copy throws if either is
            // missing.
            if(Store.Hash(binary)!="41949429454eb0a7e0435e5f71e188cfe11f09a9b0757750bf5ae2b7d0788d1b"||Store.Hash(script)!="4639ba38f9c12257f8a6aa2a9671fb37348973e9dfbc1de734f50cbf0cd2cd48")throw new IOException("La copia incluida está incompleta o cambió. Extrae el ZIP completo.");
            stage("Verificando la compilación incluida de "+p.Name);
            // The 8 GUID characters make each attempt a new folder, so File.Copy, which does not
            // overwrite, never meets files from an earlier install of the same commit.
            var version=Store.PathOf("versions",p.Id,XtxCommit.Substring(0,12)+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
            var diag=Path.Combine(version,"target","diag");var scripts=Path.Combine(version,"scripts");Directory.CreateDirectory(diag);Directory.CreateDirectory(scripts);
            var exe=Path.Combine(diag,"victory.exe");File.Copy(binary,exe);File.Copy(script,Path.Combine(scripts,"play.ps1"));
            foreach(var f in new[]{"LICENSE","README.md"})File.Copy(Path.Combine(bundle,f),Path.Combine(version,f));
            var env=EnvironmentFor(p,options);
            (await runner.Run(exe,new[]{"--help"},version,env,ct,30)).Ensure("Comprobar la copia incluida");
            await CheckConfig(exe,p,env,ct);
            ct.ThrowIfCancellationRequested();
            // The hashes come from the bundle files already matched to the constants. Activation
            // comes last, so a failed check or cancellation leaves the previous active version in
            // place.
            Store.Activate(p,new BuildVersion{Directory=version,Exe=exe,Commit=XtxCommit,ExeHash=Store.Hash(binary),PlayScriptHash=Store.Hash(script),Installed=DateTime.UtcNow.ToString("o")});
        }
        public async Task Install(Project p,Options options,CancellationToken ct){
            // A bundled project uses the shipped copy only when no active version is available;
            // otherwise it is rebuilt from source like any other project.
            if(p.IsXtx&&!Store.Available(Store.Get(p).Active)){await InstallIncluded(p,options,ct);return;}
            stage("Comprobando requisitos de "+p.Name);
            await Requirements.Prepare(ct);
            var sha=await Remote(p,ct);var src=Store.PathOf("sources",p.Id);Directory.CreateDirectory(Path.GetDirectoryName(src));
            var git=Tools.Need("git.exe");
            stage("Descargando "+p.Name+" · "+sha.Substring(0,8));
            if(!Directory.Exists(src))Directory.CreateDirectory(src);
            if(!Directory.Exists(Path.Combine(src,".git"))){
                // A non-empty folder that is not a repository is refused rather than initialised,
                // so unrelated files are never adopted as sources.
                if(Directory.GetFileSystemEntries(src).Length!=0)throw new IOException("La carpeta de fuentes no está vacía y no es un repositorio: "+src);
                (await runner.Run(git,new[]{"init",src},Store.Root,null,ct,60)).Ensure("Crear repositorio");
                (await runner.Run(git,new[]{"-C",src,"remote","add","origin",p.Url},Store.Root,null,ct,30)).Ensure("Configurar origen");
            }
            // Repairs a download that stopped after git init but before the origin was added.
            var origin=await runner.Run(git,new[]{"-C",src,"remote","get-url","origin"},Store.Root,null,ct,30);
            // Exit code 2 is treated as the missing-origin case; any other failure goes straight
            // to Ensure below.
            if(origin.Code==2){
                (await runner.Run(git,new[]{"-C",src,"remote","add","origin",p.Url},Store.Root,null,ct,30)).Ensure("Recuperar origen de descarga interrumpida");
                origin=await runner.Run(git,new[]{"-C",src,"remote","get-url","origin"},Store.Root,null,ct,30);
            }
            origin.Ensure("Verificar origen");
            // The comparison ignores case and trailing whitespace in git's output but otherwise
            // needs the exact URL, so a different spelling of the same remote is refused.
            if(!string.Equals(origin.Output.Trim(),p.Url,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("El origen de este repositorio no coincide con "+p.Repo+". No se ha descargado ni ejecutado nada de ese origen.");
            // The verified upstream is authoritative for these disposable build files; never check it out over changes.
            var dirty=await runner.Run(git,new[]{"-C",src,"status","--porcelain","--untracked-files=no"},Store.Root,null,ct,30);dirty.Ensure("Comprobar archivos locales");
            if(!string.IsNullOrWhiteSpace(dirty.Output))throw new IOException("Hay cambios locales en las fuentes de "+p.Name+". Se conservan; usa una carpeta limpia para actualizar.");
            var head=await runner.Run(git,new[]{"-C",src,"rev-parse","--verify","HEAD"},Store.Root,null,ct,30);
            // A fresh repository has no HEAD, so rev-parse fails and the fetch runs. When HEAD
            // already equals the remote sha, both fetch and checkout are skipped.
            if(head.Code!=0||!string.Equals(head.Output.Trim(),sha,StringComparison.OrdinalIgnoreCase)){
                (await runner.Run(git,new[]{"-C",src,"fetch","--depth","1","origin",sha},Store.Root,null,ct,300)).Ensure("Descargar commit");
                (await runner.Run(git,new[]{"-C",src,"checkout","--detach",sha},Store.Root,null,ct,90)).Ensure("Seleccionar commit");
            }
            // Example: channel "stable" becomes "stable-x86_64-pc-windows-msvc", and a channel
            // already ending in that triple is kept unchanged.
            var channel=ReadChannel(Path.Combine(src,"rust-toolchain.toml"));
            var toolchain=channel.EndsWith("-x86_64-pc-windows-msvc",StringComparison.Ordinal)?channel:channel+"-x86_64-pc-windows-msvc";
            stage("Preparando Rust "+channel+" para "+p.Name);var rustup=Tools.Need("rustup.exe");
            var components=await runner.Run(rustup,new[]{"component","list","--installed","--toolchain",toolchain},src,null,ct,30);
            var installed=new HashSet<string>(components.Output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(line=>line.Trim()));
            // Installation runs when the toolchain is unknown, which gives a non-zero code, or
            // when any of the five components is missing from the one-per-line list.
            if(components.Code!=0||!new[]{"cargo","rustc","rustfmt","clippy","rust-std"}.All(c=>installed.Contains(c+"-x86_64-pc-windows-msvc"))){
                (await runner.Run(rustup,new[]{"toolchain","install",toolchain,"--profile","minimal","--component","rustfmt","--component","clippy","--target","x86_64-pc-windows-msvc"},src,null,ct,0)).Ensure("Preparar Rust del proyecto");
            }
            var target=Store.PathOf("build",p.Id);
            // Build output goes under the Store rather than the source tree, the toolchain is
            // pinned for cargo, and release builds carry no debug info.
            var env=new Dictionary<string,string>{{"CARGO_TARGET_DIR",target},{"RUSTUP_TOOLCHAIN",toolchain},{"CARGO_PROFILE_RELEASE_DEBUG","0"}};
            stage("Compilando "+p.Name+" · la primera vez puede tardar varios minutos");
            var args=new List<string>{"build","--locked","--target","x86_64-pc-windows-msvc","-p","victory","--jobs"};
            // Jobs are clamped to 1..32: a BuildJobs of 0 or -3 gives 1, and 64 gives 32.
            var jobs=Math.Max(1,Math.Min(options.BuildJobs,32));args.Add(jobs.ToString());
            if(p.IsXtx)args.AddRange(new[]{"--profile","diag","--features","diagnostics","--bin","victory"});
            else args.Add("--release");
            (await runner.Run(Tools.Need("cargo.exe"),args.ToArray(),src,env,ct,0)).Ensure("Compilar "+p.Name);
            ct.ThrowIfCancellationRequested();
            // With an explicit --target, cargo writes to target/<triple>/<profile>, which is where
            // the executable is looked for.
            var profile=p.IsXtx?"diag":"release";var built=Path.Combine(target,"x86_64-pc-windows-msvc",profile);var builtExe=Path.Combine(built,"victory.exe");
            if(!File.Exists(builtExe)||!Tools.Pe64(builtExe))throw new IOException("La compilación no produjo victory.exe x64.");
            stage("Verificando y activando "+p.Name);
            var version=Store.PathOf("versions",p.Id,sha.Substring(0,12)+"-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(version);
            // Bundled-style projects keep the target/diag layout inside the version folder; others
            // put the binaries at its root.
            var bin=p.IsXtx?Path.Combine(version,"target","diag"):version;
            Directory.CreateDirectory(bin);
            // Only top-level .exe, .dll and .json files are copied; subfolders are skipped except
            // D3D12 below.
            foreach(var f in Directory.GetFiles(built))if(new[]{".exe",".dll",".json"}.Contains(Path.GetExtension(f),StringComparer.OrdinalIgnoreCase))File.Copy(f,Path.Combine(bin,Path.GetFileName(f)));
            foreach(var dependency in new[]{"D3D12"})if(Directory.Exists(Path.Combine(built,dependency)))CopyDirectory(Path.Combine(built,dependency),Path.Combine(bin,dependency));
            foreach(var f in new[]{"LICENSE","README.md","rust-toolchain.toml"})if(File.Exists(Path.Combine(src,f)))File.Copy(Path.Combine(src,f),Path.Combine(version,f));
            string scriptHash=null;
            // play.ps1 is copied only for ztrx and bundled-style projects and must exist in the
            // sources. Other projects keep scriptHash null, which makes LaunchVerified skip the
            // script path.
            if(p.Id=="ztrx"||p.IsXtx){var scripts=Path.Combine(version,"scripts");Directory.CreateDirectory(scripts);var play=Path.Combine(scripts,"play.ps1");File.Copy(Path.Combine(src,"scripts","play.ps1"),play);scriptHash=Store.Hash(play);}
            var runEnv=EnvironmentFor(p,options);
            var help=await runner.Run(Path.Combine(bin,"victory.exe"),new[]{"--help"},version,runEnv,ct,30);
            help.Ensure("Verificar ejecutable");
            // Both "run" and "translate" must appear as whole words in the help text, or the new
            // build is never activated.
            if(!System.Text.RegularExpressions.Regex.IsMatch(help.Output,@"\brun\b")||!System.Text.RegularExpressions.Regex.IsMatch(help.Output,@"\btranslate\b"))throw new InvalidDataException("La interfaz de este proyecto cambió. No se activó la nueva versión.");
            ct.ThrowIfCancellationRequested();
            await CheckConfig(Path.Combine(bin,"victory.exe"),p,runEnv,ct);
            ct.ThrowIfCancellationRequested();
            // ExeHash comes from the copied executable in the version folder, not from the build
            // directory.
            Store.Activate(p,new BuildVersion{Directory=version,Exe=Path.Combine(bin,"victory.exe"),Commit=sha,PlayScriptHash=scriptHash,ExeHash=Store.Hash(Path.Combine(bin,"victory.exe")),Installed=DateTime.UtcNow.ToString("o")});
            stage(p.Name+" instalado · "+sha.Substring(0,8));
        }
        /// <summary>
        /// Recursive copy that creates each target folder; File.Copy throws if a target file
        /// already exists.
        /// </summary>
        private static void CopyDirectory(string from,string to){Directory.CreateDirectory(to);foreach(var f in Directory.GetFiles(from))File.Copy(f,Path.Combine(to,Path.GetFileName(f)));foreach(var child in Directory.GetDirectories(from))CopyDirectory(child,Path.Combine(to,Path.GetFileName(child)));}
        /// <summary>
        /// Reads the first channel line. Example: `channel = "1.79.0"` returns 1.79.0. A value
        /// starting with '-' is refused because it is passed to rustup as an argument.
        /// </summary>
        public static string ReadChannel(string path){
            if(!File.Exists(path))throw new IOException("El proyecto no incluye rust-toolchain.toml. No se adivinará la versión de Rust.");
            var m=System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path),@"(?m)^\s*channel\s*=\s*[""']([A-Za-z0-9.\-]+)[""']");
            if(!m.Success||m.Groups[1].Value.StartsWith("-"))throw new InvalidDataException("No se pudo leer la versión de Rust del proyecto.");
            return m.Groups[1].Value;
        }
        /// <summary>
        /// Every call recreates the data, cache and run folders and overwrites run/victory.toml, so
        /// the config always reflects the current Options.
        /// </summary>
        public Dictionary<string,string> EnvironmentFor(Project p,Options o){
            var data=Store.PathOf("data",p.Id);var cache=Store.PathOf("cache",p.Id);var run=Store.PathOf("run",p.Id);
            Directory.CreateDirectory(data);Directory.CreateDirectory(cache);Directory.CreateDirectory(run);
            // With no game selected, a game-unselected path under the Store is used; it is not
            // created here.
            var gameDir=string.IsNullOrWhiteSpace(o.GameExe)?Store.PathOf("game-unselected"):Path.GetDirectoryName(o.GameExe);
            var env=new Dictionary<string,string>{{"VICTORY_GAME_DIR",gameDir},{"VICTORY_DATA_DIR",data},{"VICTORY_CACHE_DIR",cache},{"VICTORY_CONFIG",Path.Combine(run,"victory.toml")}};
            var toml="[paths]\ngame_dir = "+Toml(gameDir)+"\ncache_dir = "+Toml(cache)+"\ndata_dir = "+Toml(data)+"\ntest_titles = []\n";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(env["VICTORY_CONFIG"],toml,new System.Text.UTF8Encoding(false));
            // When Tools.Sdk finds a directory, it is put first on PATH for the child process.
            var sdk=Tools.Sdk();if(sdk!=null)env["PATH"]=sdk+";"+Environment.GetEnvironmentVariable("PATH");
            return env;
        }
        /// <summary>
        /// Backslashes are escaped first so later escapes are not doubled; C:\a"b becomes
        /// "C:\\a\"b", and null becomes "".
        /// </summary>
        public static string Toml(string s){return "\""+(s??"").Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t")+"\"";}
        /// <summary>
        /// Runs `config` in the run folder and requires each path it reports to equal the value
        /// EnvironmentFor set. game_dir is checked against VICTORY_GAME_DIR, and a missing line
        /// yields "" and fails.
        /// </summary>
        private async Task CheckConfig(string exe,Project p,Dictionary<string,string>env,CancellationToken ct){
            var config=await runner.Run(exe,new[]{"config"},Store.PathOf("run",p.Id),env,ct,30);
            config.Ensure("Leer la configuración de "+p.Name);
            if(config.Output.IndexOf("POLICY VIOLATION",StringComparison.OrdinalIgnoreCase)>=0)throw new IOException("El proyecto rechazó una carpeta. Consulta Actividad para ver la ruta.");
            foreach(var k in new[]{"game_dir","cache_dir","data_dir"}){
                var expected=env["VICTORY_"+k.ToUpperInvariant()];
                var actual=System.Text.RegularExpressions.Regex.Match(config.Output,"(?im)^"+k+@"[ \t]*:[ \t]*(.+)$").Groups[1].Value.Trim();
                // For a game folder that does not exist, such as the unselected placeholder, the
                // trailing "  (does not exist)" note is stripped before comparing.
                if(k=="game_dir"&&!Directory.Exists(expected))
                    actual=System.Text.RegularExpressions.Regex.Replace(actual,"  \\(does not exist\\)$","");
                if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))throw new IOException(p.Name+" no confirmó "+k+" en "+expected+". Revisa Actividad.");
            }
        }
        public static string[] FoxArguments(string exe){return new[]{"run",exe,"--console","series-s","--execute"};}
        public static Dictionary<string,string> FoxProfile(){
            // Every other VICTORY_ variable in the current process is mapped to null; the four
            // path variables are left alone because EnvironmentFor supplies them.
            var env=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(string key in Environment.GetEnvironmentVariables().Keys)if(key.StartsWith("VICTORY_",StringComparison.OrdinalIgnoreCase)&&!new[]{"VICTORY_CONFIG","VICTORY_GAME_DIR","VICTORY_CACHE_DIR","VICTORY_DATA_DIR"}.Contains(key,StringComparer.OrdinalIgnoreCase))env[key]=null;
            // Each "NAME=value" pair gains the VICTORY_ prefix, so LOG=warn becomes
            // VICTORY_LOG=warn.
            foreach(var item in"AMBIENT_AIR=1.5 TEXTURE_NO_WAIT=1 RELAY=2 WIDE_BACK=1 CARD_REHASH_RUNS=1 JOIN_COPIES=1 INDIRECT_WINDOW=1 RELAY_COPY=1 CARD_STEPS=2 INDIRECT_BATCH=2 MAP_THREADS=1 CARD_AWAKE=1 SHOW_AFTER=1 AMBIENT=0.8 THIN=1 JOIN_PARTS=8 UPLOAD_AHEAD=1 LEVELS_ON_DEMAND=1 CARD_BUFFERS_MIN_KB=64 LOG=warn".Split(' ')){var parts=item.Split('=');env["VICTORY_"+parts[0]]=parts[1];}
            return env;
        }
        public static string[] PlayArguments(string exe){return new[]{"run",exe,"--execute"};}
        /// <summary>
        /// Play goes through GameSession.Run; PlayInSession is the internal entry that does the
        /// launch.
        /// </summary>
        public Task Play(Project p,Options o,CancellationToken ct){
            stage("Jugando con "+p.Name);
            return GameSession.Run(runner,Store,p,o,ct);
        }
        internal async Task PlayInSession(Project p,Options o,CancellationToken ct){
            Tools.ValidateGame(o.GameExe);
            // The active build is verified before any game files are opened.
            var installation=Store.Get(p);Store.Verify(installation.Active);
            var locked=new List<FileStream>();
            try{
                // Each game file stays open with FileShare.Read until the run ends, so none can be changed or replaced meanwhile.
                if(p.IsXtx||p.IsFox){var pending=new Stack<string>();pending.Push(Path.GetDirectoryName(o.GameExe));while(pending.Count>0)foreach(var entry in Directory.EnumerateFileSystemEntries(pending.Pop())){
                    ct.ThrowIfCancellationRequested();var attr=File.GetAttributes(entry);if((attr&FileAttributes.ReparsePoint)!=0)throw new IOException("No se pudo proteger el enlace "+entry);
                    if((attr&FileAttributes.Directory)!=0)pending.Push(entry);else locked.Add(new FileStream(entry,FileMode.Open,FileAccess.Read,FileShare.Read));}}
                await LaunchVerified(p,o,installation,ct);
            }finally{foreach(var stream in locked)stream.Dispose();}
        }
        private async Task LaunchVerified(Project p,Options o,Installation installation,CancellationToken ct){
            // The config is checked again because EnvironmentFor has just rewritten victory.toml.
            var env=EnvironmentFor(p,o);await CheckConfig(installation.Active.Exe,p,env,ct);stage("Jugando con "+p.Name);
            // FoxProfile entries override the values from EnvironmentFor before the run.
            if(p.IsFox){foreach(var item in FoxProfile())env[item.Key]=item.Value;var fox=await runner.Run(installation.Active.Exe,FoxArguments(o.GameExe),Store.PathOf("run",p.Id),env,ct,0);fox.Ensure(p.Name);return;}
            // Builds without a recorded script hash, such as imported ones, fall through to the
            // direct run below.
            if((p.Id=="ztrx"||p.IsXtx)&&installation.Active.PlayScriptHash!=null){
                // Paths reach PowerShell through environment variables rather than being spliced
                // into the command text, so quotes or spaces in them need no escaping. TEMP is
                // pointed at the run folder.
                var run=Store.PathOf("run",p.Id);env["CALLAVIA_SCRIPT"]=Path.Combine(installation.Active.Directory,"scripts","play.ps1");env["CALLAVIA_GAME"]=o.GameExe;env["CALLAVIA_EXE"]=installation.Active.Exe;env["TEMP"]=run;
                // Both commands pass the script's exit code to Ensure. The ztrx form also turns a
                // thrown error into exit code 1.
                var command=p.IsXtx?"$ErrorActionPreference='Stop'; & $env:CALLAVIA_SCRIPT -Exe $env:CALLAVIA_GAME -Build diag; exit $LASTEXITCODE":"try { & $env:CALLAVIA_SCRIPT -Game $env:CALLAVIA_GAME -Cache $env:VICTORY_CACHE_DIR -Data $env:VICTORY_DATA_DIR -Exe $env:CALLAVIA_EXE; exit $LASTEXITCODE } catch { Write-Error $_; exit 1 }";
                // %SystemRoot% can be absent when the parent's environment was scrubbed too; Environment reads the trusted Windows API instead.
                var powershell=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell\\v1.0\\powershell.exe");
                // For ztrx, the failure label includes the path of ztrx.log in the run folder.
                var r=await runner.Run(powershell,new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-Command",command},run,env,ct,0);r.Ensure(p.IsXtx?p.Name:p.Name+" (registro en "+Path.Combine(run,"ztrx.log")+")");return;
            }
            // For ztrx, these four variables are set to null before the direct run.
            if(p.Id=="ztrx")foreach(var k in new[]{"VICTORY_KEYS","VICTORY_CAPTURE","VICTORY_CAPTURE_FRAMES","VICTORY_DUMP_TARGETS"})env[k]=null;
            var result=await runner.Run(installation.Active.Exe,PlayArguments(o.GameExe),Store.PathOf("run",p.Id),env,ct,0);result.Ensure(p.Name);
        }
        /// <summary>
        /// Requires shaders.rpf beside the game executable. Bundled-style and Fox projects use the
        /// shaders command; others run translate with the rpf, the game and whichever of the two
        /// DLLs exist.
        /// </summary>
        public async Task Warm(Project p,Options o,CancellationToken ct){
            Tools.ValidateGame(o.GameExe);
            var installation=Store.Get(p);Store.Verify(installation.Active);
            var gameDir=Path.GetDirectoryName(o.GameExe);
            var rpf=Path.Combine(gameDir,"shaders.rpf");
            if(!File.Exists(rpf))throw new IOException("Falta shaders.rpf en la carpeta del juego.");
            // This branch writes the config but runs no CheckConfig before the shaders command.
            if(p.IsXtx||p.IsFox){var env=EnvironmentFor(p,o);var run=Store.PathOf("run",p.Id);
                var result=await runner.Run(installation.Active.Exe,new[]{"shaders",rpf},run,env,ct,0);
                result.Ensure("Preparar shaders de "+p.Name);return;}
            var args=new List<string>{"translate",rpf,o.GameExe};
            foreach(var name in new[]{"XboxBvhBuilder.dll","amd_fidelityfx_upscaler_xbox.dll"}){
                var path=Path.Combine(gameDir,name);if(File.Exists(path))args.Add(path);
            }
            stage("Comprobando shaders de "+p.Name);
            var r=await runner.Run(installation.Active.Exe,args.ToArray(),Store.PathOf("run",p.Id),EnvironmentFor(p,o),ct,0);
            r.Ensure("Comprobar shaders");
        }
        /// <summary>
        /// Accepts an existing executable in place, checking only that it is x64 and offers run and
        /// translate. It is marked External with no commit, runs from its own folder with no extra
        /// environment, and keeps no copy.
        /// </summary>
        public async Task Import(Project p,string exe,CancellationToken ct){
            if(!Tools.Pe64(exe))throw new IOException("Selecciona un victory.exe x64 válido de este proyecto.");
            var result=await runner.Run(exe,new[]{"--help"},Path.GetDirectoryName(exe),null,ct,30);
            result.Ensure("Verificar instalación existente");
            if(!System.Text.RegularExpressions.Regex.IsMatch(result.Output,@"\brun\b")||!System.Text.RegularExpressions.Regex.IsMatch(result.Output,@"\btranslate\b"))throw new IOException("Ese ejecutable no ofrece los comandos esperados.");
            Store.Activate(p,new BuildVersion{Directory=Path.GetDirectoryName(exe),Exe=exe,External=true,Commit=null,ExeHash=Store.Hash(exe),Installed=DateTime.UtcNow.ToString("o")});
        }
    }
}
