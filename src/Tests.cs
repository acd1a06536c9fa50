/*
 * Checks the process runner against the launcher's own executable in three child runs. The first
 * must receive five awkward arguments intact, the second must be ended by a time-out, and the
 * third by a cancellation. Any failure throws an InvalidOperationException with a Spanish message;
 * success prints a line and returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
namespace Callavia {
/// <summary>--self-test: checks the process runner on the user's machine by starting the launcher itself.</summary>
public static class Tests {
    public static int Run(string data){
        var dir=Path.Combine(Path.GetFullPath(data),"self-test");Directory.CreateDirectory(dir);
        var exe=typeof(Program).Assembly.Location;var runner=new Runner(Console.WriteLine);
        // Deleting any earlier args.json means only this run's child can make the comparison pass.
        var file=Path.Combine(dir,"args.json");File.Delete(file);
        // Covers a space, an embedded quote, an empty string, a trailing backslash and a non-ASCII
        // letter.
        var expected=new[]{"con espacios","comilla \" doble","",dir+"\\","año"};
        runner.Run(exe,new[]{"--test-args",file}.Concat(expected).ToArray(),dir,null,CancellationToken.None,60).GetAwaiter().GetResult().Ensure("Autoprueba de argumentos");
        if(!File.Exists(file)||!new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(file)).SequenceEqual(expected))throw new InvalidOperationException("Autoprueba de argumentos: no llegaron intactos.");
        Delayed(runner,exe,dir,CancellationToken.None,3,"tiempo límite");
        // The token fires after 3 s and the time-out is 0, for which Delayed expects an
        // OperationCanceledException.
        using(var cts=new CancellationTokenSource(TimeSpan.FromSeconds(3)))Delayed(runner,exe,dir,cts.Token,0,"cancelación");
        Console.WriteLine("Autoprueba superada.");return 0;
    }
    /// <summary>Runs --test-delay and requires the time-out or the cancellation to end it long before its 30 s.</summary>
    private static void Delayed(Runner runner,string exe,string dir,CancellationToken ct,int timeout,string what){
        var pid=Path.Combine(dir,"pid.txt");File.Delete(pid);var watch=Stopwatch.StartNew();Exception error=null;
        try{runner.Run(exe,new[]{"--test-delay",pid},dir,null,ct,timeout).GetAwaiter().GetResult();}catch(Exception e){error=e;}
        var expected=timeout>0?error is TimeoutException:error is OperationCanceledException;
        if(!expected||watch.Elapsed>TimeSpan.FromSeconds(15))throw new InvalidOperationException("Autoprueba de "+what+": el proceso no se detuvo a tiempo. "+error?.Message);
        if(!File.Exists(pid))throw new InvalidOperationException("Autoprueba de "+what+": el proceso no llegó a iniciarse.");
        // GetProcessById throws ArgumentException when no process has that id, which is the
        // passing case and is swallowed.
        try{using(var p=Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())))if(!p.HasExited)throw new InvalidOperationException("Autoprueba de "+what+": el proceso sigue en ejecución.");}catch(ArgumentException){}
    }
}
}
