/*
 * Exercises the real Runner through /bin/sh. It checks that arguments and environment reach the
 * child, that lines from both output streams reach the log, Ensure's failure message, and that a
 * time-out or a cancellation kills the child. It also covers two static helpers, Windows argument
 * quoting and Pe64.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callavia;
using Xunit;
namespace LauncherTests {
public class RunnerTests {
    private static Task<RunResult> Shell(string script,Dictionary<string,string> env,CancellationToken ct,int timeout,Action<string> log=null){
        // After -c and the script, "sh" becomes $0, and the next three values, including an empty
        // one, are the positional parameters.
        return new Runner(log??(s=>{})).Run("/bin/sh",new[]{"-c",script,"sh","a b","say \"hi\"",""},Path.GetTempPath(),env,ct,timeout);
    }

    [Fact] public async Task Arguments_and_environment_reach_the_child_and_Ensure_reports_a_failure(){
        var lines=new List<string>();
        // A null value must remove HOME, so ${HOME-unset} prints "unset".
        var r=await Shell("printf '[%s]' \"$@\"; echo; echo \"${HOME-unset},$EXTRA\" >&2; exit 3",new Dictionary<string,string>{{"HOME",null},{"EXTRA","set"}},CancellationToken.None,30,lines.Add);
        // Sorting removes any dependence on which stream's line arrives first.
        Assert.Equal(3,r.Code);Assert.Equal(new[]{"[a b][say \"hi\"][]","unset,set"},lines.OrderBy(l=>l,StringComparer.Ordinal));
        Assert.Contains("unset,set",Assert.Throws<InvalidOperationException>(()=>r.Ensure("Probar")).Message);
    }

    [Fact] public async Task A_time_out_and_a_cancellation_end_the_child_quickly(){
        foreach(var timeout in new[]{1,0}){
            var pid=new TaskCompletionSource<int>();var watch=Stopwatch.StartNew();
            using(var cts=new CancellationTokenSource()){
                if(timeout==0)cts.CancelAfter(1000);
                // exec gives sleep the shell's process id, so the logged $$ is the id of the
                // process that must die.
                var run=Shell("echo $$; exec sleep 30",null,cts.Token,timeout,s=>pid.TrySetResult(int.Parse(s)));
                if(timeout>0)await Assert.ThrowsAsync<TimeoutException>(()=>run);else await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>run);
            }
            Assert.True(watch.Elapsed<TimeSpan.FromSeconds(10));
            // GetProcessById throws when no process has the id, which proves the child was ended
            // rather than left running.
            var id=await pid.Task;Assert.ThrowsAny<ArgumentException>(()=>Process.GetProcessById(id));
        }
    }

    [Fact] public void Arguments_are_quoted_as_Windows_parses_them(){
        // A trailing backslash stays single in an unquoted word but is doubled before a closing
        // quote, and x\"y becomes x\\\"y.
        Assert.Equal(@"plain C:\dir\ ""a b"" """" ""say \""hi\"""" ""C:\my dir\\"" ""x\\\""y""",Runner.Arguments(new[]{"plain",@"C:\dir\","a b","","say \"hi\"",@"C:\my dir\",@"x\""y"}));
    }

    [Fact] public void Pe64_accepts_only_an_x64_image(){
        var dir=Path.Combine(Path.GetTempPath(),"callavia-pe-"+Guid.NewGuid().ToString("N"));
        Assert.True(Tools.Pe64(Machine.Pe(Path.Combine(dir,"x64.exe"))));
        Assert.False(Tools.Pe64(Machine.Pe(Path.Combine(dir,"x86.exe"),0x14C)));
        Machine.Write(Path.Combine(dir,"text.exe"),new string('M',300));Assert.False(Tools.Pe64(Path.Combine(dir,"text.exe")));
        // A missing file and a null path both give false rather than an exception.
        Assert.False(Tools.Pe64(Path.Combine(dir,"missing.exe")));Assert.False(Tools.Pe64(null));
        Directory.Delete(dir,true);
    }
}
}
