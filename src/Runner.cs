using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Callavia {
/// <summary>Runs an outside program; env may be null, and an entry whose value is null removes that variable. A time-out of 0 means no limit.</summary>
public interface IRunner { Task<RunResult> Run(string file,string[] args,string directory,Dictionary<string,string> env,CancellationToken ct,int timeoutSeconds); }
public sealed class RunResult {
    public int Code; public string Output;
    public void Ensure(string what){if(Code!=0)throw new InvalidOperationException(what+" falló con código "+Code+".\n"+string.Join("\n",(Output??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Reverse().Take(12).Reverse()));}
}
public sealed class Runner : IRunner {
    private readonly Action<string> log;
    public Runner(Action<string> log){this.log=log;}
    public async Task<RunResult> Run(string file,string[] args,string directory,Dictionary<string,string> env,CancellationToken ct,int timeoutSeconds){
        var start=new ProcessStartInfo(file,Arguments(args)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=directory,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        if(env!=null)foreach(var e in env){if(e.Value==null)start.EnvironmentVariables.Remove(e.Key);else start.EnvironmentVariables[e.Key]=e.Value;}
        var output=new StringBuilder();
        // One lock serializes both streams, so each line reaches the log whole and in the order read.
        DataReceivedEventHandler read=(s,e)=>{if(e.Data==null)return;lock(output){output.AppendLine(e.Data);log(e.Data);}};
        using(var p=new Process{StartInfo=start,EnableRaisingEvents=true})
        using(var stop=CancellationTokenSource.CreateLinkedTokenSource(ct)){
            var exited=new TaskCompletionSource<bool>();p.Exited+=(s,e)=>exited.TrySetResult(true);p.OutputDataReceived+=read;p.ErrorDataReceived+=read;
            p.Start();p.BeginOutputReadLine();p.BeginErrorReadLine();
            if(timeoutSeconds>0)stop.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            using(stop.Token.Register(()=>exited.TrySetResult(false)))if(!await exited.Task.ConfigureAwait(false)&&!p.HasExited){
                try{p.Kill();p.WaitForExit(10000);}catch(InvalidOperationException){}
                ct.ThrowIfCancellationRequested();throw new TimeoutException(System.IO.Path.GetFileName(file)+" superó el tiempo límite de "+timeoutSeconds+" s.");
            }
            // The parameterless wait also waits until both streams are read to their end.
            p.WaitForExit();lock(output)return new RunResult{Code=p.ExitCode,Output=output.ToString()};
        }
    }
    /// <summary>Joins the arguments into one Windows command line, quoted as Windows programs parse it.</summary>
    public static string Arguments(string[] args){return string.Join(" ",args.Select(a=>a.Length>0&&a.IndexOfAny(new[]{' ','\t','"'})<0?a:"\""+Regex.Replace(Regex.Replace(a,@"(\\*)""",@"$1$1\"""),@"(\\+)$","$1$1")+"\""));}
}
}
