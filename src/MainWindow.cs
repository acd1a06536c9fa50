/*
 * Builds the launcher window in code and sends every engine job through Do, which runs one job at
 * a time on a pool thread with a shared cancellation source. The engine reports back through two
 * callbacks, the runner's log and a status message. Both are posted to the dispatcher, so the
 * job's thread can call them. After each job, Refresh rebuilds the requirement and project rows
 * from the engine and the store, so the lists show the state as of the last finished job. Settings
 * changes are written to settings.json as soon as they are made.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace Callavia {
/// <summary>The launcher's window, built in code: settings, requirements, projects and the activity log; one operation at a time.</summary>
public sealed class MainWindow : Window {
    private readonly Store store; private readonly Engine engine; private readonly Options options;
    private readonly TextBox log=new TextBox{IsReadOnly=true,FontFamily=new FontFamily("Consolas"),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
    private readonly TextBlock status=new TextBlock{Margin=new Thickness(0,4,0,4)};
    private readonly StackPanel requirements=new StackPanel(),projects=new StackPanel(),work=new StackPanel();
    private readonly Button cancel=new Button{Content="Cancelar",IsEnabled=false,Padding=new Thickness(8,2,8,2)};
    /// <summary>
    /// Non-null exactly while a job started by Do is in flight. Do starts nothing else while it is
    /// set, and the Cancelar button cancels its token.
    /// </summary>
    private CancellationTokenSource running;
    public MainWindow(Store s){
        store=s;Title="LIMOFU";Width=960;Height=800;
        // The status callback sets the status line and also appends the message to the log.
        // BeginInvoke is needed because the engine calls it from the thread that Task.Run picked.
        engine=new Engine(store,new Runner(Log),m=>{Dispatcher.BeginInvoke(new Action(()=>status.Text=m));Log(m);});
        options=store.Read(store.PathOf("settings.json"),()=>new Options());
        var game=new TextBox{Text=options.GameExe??"",IsReadOnly=true,Width=520};
        var choose=Command("Elegir…",()=>{var dialog=new OpenFileDialog{Filter="Ejecutable (*.exe)|*.exe"};if(dialog.ShowDialog(this)==true){options.GameExe=game.Text=dialog.FileName;Save();}});
        var jobs=new TextBox{Text=options.BuildJobs.ToString(),Width=50};
        // Only positive integers are stored, and each such keystroke saves. Typing "0" or "abc"
        // keeps the previous BuildJobs in force while the box still shows the typed text.
        jobs.TextChanged+=(x,e)=>{if(int.TryParse(jobs.Text,out var n)&&n>0){options.BuildJobs=n;Save();}};
        var check=Command("Buscar actualizaciones",()=>Do(ct=>engine.Requirements.CheckUpdates(ct)));
        work.Children.Add(Row(new TextBlock{Text="Juego:",Width=60},game,choose,new TextBlock{Text="Compilación, trabajos:",Margin=new Thickness(16,0,4,0)},jobs));
        work.Children.Add(new GroupBox{Header="Requisitos",Content=new StackPanel{Children={check,requirements}},Margin=new Thickness(0,8,0,0)});
        work.Children.Add(new GroupBox{Header="Proyectos",Content=projects,Margin=new Thickness(0,8,0,0)});
        cancel.Click+=(x,e)=>running?.Cancel();
        // DockPanel gives its remaining space to the last child, so cancel must be added, docked
        // right, before status. Likewise, the log group added last to root takes all the height
        // below the other rows.
        var bottom=new DockPanel();DockPanel.SetDock(cancel,Dock.Right);bottom.Children.Add(cancel);bottom.Children.Add(status);
        var root=new DockPanel{Margin=new Thickness(10)};DockPanel.SetDock(work,Dock.Top);DockPanel.SetDock(bottom,Dock.Top);
        root.Children.Add(work);root.Children.Add(bottom);root.Children.Add(new GroupBox{Header="Actividad",Content=log});
        Content=root;
        Loaded+=(x,e)=>Do(ct=>engine.Requirements.Scan(ct));
    }
    private void Save(){store.Write(store.PathOf("settings.json"),options);}
    private void Log(string line){Dispatcher.BeginInvoke(new Action(()=>{log.AppendText(line+Environment.NewLine);log.ScrollToEnd();}));}
    private static StackPanel Row(params UIElement[] items){var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,3,0,3)};foreach(var i in items)row.Children.Add(i);return row;}
    private static Button Command(string text,Action click){var b=new Button{Content=text,Margin=new Thickness(4,0,0,0),Padding=new Thickness(8,2,8,2)};b.Click+=(x,e)=>click();return b;}
    private static TextBlock Text(string text,double width,Brush color=null){return new TextBlock{Text=text??"",Width=width,TextWrapping=TextWrapping.Wrap,Foreground=color??Brushes.Black,Margin=new Thickness(0,0,8,0)};}
    /// <summary>Runs one operation off the UI thread; the controls stay disabled until it ends, and the lists refresh after it.</summary>
    private async void Do(Func<CancellationToken,Task> job){
        // A request made while a job runs is dropped, not queued. Disabling work greys out every
        // settings and row button and leaves only cancel usable.
        if(running!=null)return;running=new CancellationTokenSource();var ct=running.Token;work.IsEnabled=false;cancel.IsEnabled=true;
        // Task.Run with an async delegate returns the unwrapped task, so the await waits for the
        // job to finish, not merely to start.
        try{await Task.Run(()=>job(ct));}
        catch(OperationCanceledException){Log("Operación cancelada.");}
        catch(Exception e){Log(e.Message);MessageBox.Show(this,e.Message,"LIMOFU · Error");}
        finally{running.Dispose();running=null;work.IsEnabled=true;cancel.IsEnabled=false;Refresh();}
    }
    private void Refresh(){
        requirements.Children.Clear();
        // Each button's lambda captures its own d. For a ready item at version 2.45, the third
        // column reads "Listo · 2.45" in green. The fourth joins any newer version with the error
        // and turns red only when there is an error.
        foreach(var d in engine.Requirements.Items)requirements.Children.Add(Row(Text(d.Name,170),Text(d.Description,250),Text((d.Ready?"Listo · ":"No listo · ")+d.Version,200,d.Ready?Brushes.DarkGreen:Brushes.DarkRed),
            Text((d.Upgrade!=null?"Nueva versión: "+d.Upgrade+" ":"")+d.Error,160,d.Error!=null?Brushes.DarkRed:null),Command(d.Ready?"Actualizar":"Instalar",()=>Do(ct=>engine.Requirements.Install(d,ct)))));
        projects.Children.Clear();
        foreach(var p in Project.All){
            var active=store.Get(p).Active;
            // Shows "no instalado", "externo" for an imported build, or the first eight characters
            // of Commit, which must be at least that long here.
            projects.Children.Add(Row(Text(p.Name,120),Text(active==null?"no instalado":active.External?"externo":active.Commit.Substring(0,8),110),
                Command("Instalar / actualizar",()=>Do(ct=>engine.Install(p,options,ct))),
                Command("Importar…",()=>{var dialog=new OpenFileDialog{Filter="victory.exe|victory.exe"};if(dialog.ShowDialog(this)==true)Do(ct=>engine.Import(p,dialog.FileName,ct));}),
                Command("Preparar shaders",()=>Do(ct=>engine.Warm(p,options,ct))),Command("Jugar",()=>Do(ct=>engine.Play(p,options,ct)))));
        }
    }
}
}
