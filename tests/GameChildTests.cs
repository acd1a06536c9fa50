/*
 * Runs GameSession.Child inside the test process against a shell script installed as victory.exe.
 * File descriptor 2 is pointed at a file through libc, so the child's error text can be read back.
 * One theory checks the arguments and the VICTORY_ variables the script receives. The other checks
 * that the child exits with 1, reports why, and never runs the script when no version is active or
 * when the executable or play script changed after activation.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Callavia;
using Xunit;
namespace LauncherTests {
[Collection("Machine")]
public class GameChildTests {
    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd,int to);
    [DllImport("libc")] private static extern int close(int fd);

    /// <summary>Installs a shell script as the project's victory.exe: it answers config from its environment and records how it was run.</summary>
    private static string Install(Machine m,Project p,bool playScript){
        var dir=m.Store.PathOf("versions",p.Id,"v");var exe=Path.Combine(dir,"victory.exe");var record=Path.Combine(m.Root,"record.txt");
        // Given config, the script prints the three directories from its environment. Otherwise it
        // overwrites the record with its arguments on the first line, followed by its sorted
        // VICTORY_ variables.
        Machine.Write(exe,"#!/bin/sh\nif [ \"$1\" = config ]; then printf 'game_dir: %s\\ncache_dir: %s\\ndata_dir: %s\\n' \"$VICTORY_GAME_DIR\" \"$VICTORY_CACHE_DIR\" \"$VICTORY_DATA_DIR\"; exit 0; fi\n{ echo \"$*\"; env | grep '^VICTORY_' | sort; } > '"+record+"'\n");
        Process.Start("chmod","+x '"+exe+"'").WaitForExit();
        var script=Path.Combine(dir,"scripts","play.ps1");Machine.Write(script,"param($Game)");
        // With playScript false no script hash is recorded, so only the "script" case binds
        // play.ps1 to the version.
        m.Store.Activate(p,new BuildVersion{Directory=dir,Exe=exe,ExeHash=Store.Hash(exe),PlayScriptHash=playScript?Store.Hash(script):null});
        return record;
    }

    /// <summary>Runs the child as Main would, with its standard error read from a file.</summary>
    private static int Child(Machine m,Project p,out string game,out string error){
        game=Machine.Pe(Path.Combine(m.Root,"game","game.exe"));var file=Path.Combine(m.Root,"stderr.txt");int code;
        // saved keeps a copy of the real stderr so the finally can restore it even if Child
        // throws. The using closes the file before it is read.
        using(var f=File.OpenWrite(file)){var saved=dup(2);dup2((int)f.SafeFileHandle.DangerousGetHandle(),2);
            try{code=GameSession.Child(new[]{"--callavia-game-child",m.Store.Root,p.Id,game});}finally{dup2(saved,2);close(saved);}}
        error=File.ReadAllText(file);return code;
    }

    [Theory,InlineData("ztrx","run {0} --execute"),InlineData("fox","run {0} --console series-s --execute")]
    public void The_child_plays_the_installed_version(string id,string arguments){
        using(var m=new Machine()){
            // Set in this process so the test can require that the child does not pass it on; the
            // finally clears it.
            System.Environment.SetEnvironmentVariable("VICTORY_KEYS","inherited");
            try{
                var p=Project.All.Single(x=>x.Id==id);var record=Install(m,p,false);
                Assert.Equal(0,Child(m,p,out var game,out var error));
                var lines=File.ReadAllLines(record);
                Assert.Equal(string.Format(arguments,game),lines[0]);
                Assert.DoesNotContain(lines,l=>l.StartsWith("VICTORY_KEYS="));
                Assert.Contains("VICTORY_GAME_DIR="+Path.GetDirectoryName(game),lines);
                // VICTORY_RELAY=2 must appear exactly when the project is fox.
                Assert.Equal(p.IsFox,lines.Contains("VICTORY_RELAY=2"));
            }finally{System.Environment.SetEnvironmentVariable("VICTORY_KEYS",null);}
        }
    }

    [Theory,InlineData("exe","ejecutable instalado cambió"),InlineData("script","play.ps1 cambió"),InlineData("none","No hay ninguna versión")]
    public void The_child_refuses_a_version_that_changed_after_install(string fault,string message){
        using(var m=new Machine()){
            var p=Project.All.Single(x=>x.Id=="ztrx");var record=fault=="none"?null:Install(m,p,fault=="script");
            var active=m.Store.Get(p).Active;
            if(fault=="exe")File.AppendAllText(active.Exe,"echo changed\n");
            if(fault=="script")File.AppendAllText(Path.Combine(active.Directory,"scripts","play.ps1"),"Remove-Item");
            Assert.Equal(1,Child(m,p,out _,out var error));
            // A missing record proves the script never ran.
            Assert.Contains(message,error);Assert.False(record!=null&&File.Exists(record));
        }
    }
}
}
