using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Callavia {
/// <summary>The game runs in a child process of the launcher, so its lines reach the activity log and its failure reaches the window.</summary>
public static class GameSession {
    public static async Task Run(IRunner runner,Store store,Project p,Options o,CancellationToken ct){
        (await runner.Run(typeof(Program).Assembly.Location,new[]{"--callavia-game-child",store.Root,p.Id,o.GameExe??""},store.Root,null,ct,0)).Ensure(p.Name);
    }
    /// <summary>--callavia-game-child DATA PROJECT GAME, as Main got them; never takes the single-instance lock nor opens a window.</summary>
    public static int Child(string[] args){
        // The parent reads the child's output as UTF-8.
        var output=TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
        try{
            var engine=new Engine(new Store(args[1]),new Runner(output.WriteLine),output.WriteLine);
            engine.PlayInSession(Project.All.First(x=>x.Id==args[2]),new Options{GameExe=args[3]},CancellationToken.None).GetAwaiter().GetResult();
            return 0;
        }
        catch(Exception e){using(var error=new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)))error.WriteLine(e.Message);return 1;}
    }
}
}
