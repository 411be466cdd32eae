/*
 * Polls a route source on a fixed interval, keeps the latest route selection, and watches
 * registered recovery sessions. When a session's route keeps failing, the watched session releases
 * the lost game and logs in again on the best alternate route. RunAsync drives each lap: it
 * refreshes the snapshot, counts misses in LostSessions, then confirms alternates and starts
 * RecoverAsync tasks, which are collected on later laps. The loop and the recovery tasks share the
 * watches, Snapshot and Manual, and Changed fires after each change. Invalidation of the source or
 * Stop ends the loop; then pending recoveries are awaited and Clear disposes everything.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using GartaRio.Launcher;

namespace ObnoVo {

internal sealed class AssignedRouteMonitor {
  private readonly GartaRio.Launcher.ICurrentPlayerLines source;
  private readonly string settings;
  private readonly CancellationTokenSource lifetime;
  private readonly CancellationToken token;
  private bool finished;
  private bool recoverySuspended;
  private readonly TimeSpan interval, recoveryLimit;
  /// <summary>
  /// Every standbyRounds-th lap is periodic; with 30, laps 1, 31, 61 and so on are periodic.
  /// </summary>
  private readonly int standbyRounds;
  private readonly TimeSpan[] backoff;
  private readonly List<Watch> watches = new List<Watch>();
  internal event System.Action Changed;
  internal event System.Action<LoginResult> RecoveryFinished;
  internal PlayerLineSelection Snapshot { get; private set; }
  internal string Manual { get; private set; }
  internal string Selected {
    get {
      // Returns null once the lifetime is cancelled, and also when Select throws
      // OperationCanceledException.
      if(Snapshot == null || token.IsCancellationRequested) return null;
      try { return Snapshot.Select(Manual); }
      catch(OperationCanceledException) { return null; }
    }
  }
  internal bool Recovering => watches.Any(w => w.Recovering);
  internal CancellationToken Lifetime => token;
  internal AssignedRouteMonitor(GartaRio.Launcher.ICurrentPlayerLines source, string settings)
    : this(source, settings, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(27),
      new[]{TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)}) {}
  internal AssignedRouteMonitor(ICurrentPlayerLines source, string settings, TimeSpan interval,
      TimeSpan recoveryLimit, TimeSpan[] backoff, int standbyRounds = 30) {
    this.source=source; this.settings=settings; this.interval=interval; this.recoveryLimit=recoveryLimit;
    this.backoff=backoff;
    if(standbyRounds<1) throw new ArgumentOutOfRangeException("standbyRounds");
    this.standbyRounds=standbyRounds;
    // Linking to source.Invalidated means invalidating the source ends RunAsync just as Stop does.
    lifetime=CancellationTokenSource.CreateLinkedTokenSource(source.Invalidated);
    token=lifetime.Token;
  }
  internal void Choose(string code) {
    Lifetime.ThrowIfCancellationRequested();
    // Codes the snapshot cannot resolve are ignored silently, while a null code passes this check
    // and clears the manual choice.
    if(Snapshot == null || (code != null && (Snapshot.CurrentPreference(code) == null || Snapshot.Select(code) == null))) return;
    Snapshot.Remember(settings,code);Manual=code; Notify();
  }
  internal void Track(IRouteRecoverySession session) {
    Lifetime.ThrowIfCancellationRequested();
    if(session == null || Snapshot == null || Snapshot.CurrentPreference(session.CurrentCode)==null)
      throw new InvalidDataException();
    // Registering the same session object twice is a no-op.
    if(!watches.Any(w=>ReferenceEquals(w.Session,session))) watches.Add(new Watch(session,Lifetime));
  }
  internal void CancelRecovery() { foreach(var w in watches.Where(w=>w.Recovering).ToArray()) w.Cancel.Cancel(); }
  internal void SetRecoverySuspended(bool value) {
    if(recoverySuspended==value) return; recoverySuspended=value;
    // Misses restart from zero, so failures counted before a change of suspension state cannot
    // trigger recovery after it.
    foreach(var w in watches) w.Misses=0; if(value) CancelRecovery();
  }
  /// <summary>
  /// Once Clear has disposed the lifetime source, Stop does nothing.
  /// </summary>
  internal void Stop() { if(!finished) lifetime.Cancel(); }
  private void Notify() { var changed=Changed; if(changed!=null) changed(); }

  internal async Task RunAsync() {
    var pending=new List<Task>(); ExceptionDispatchInfo failure=null; int standby=0;
    try { while(!Lifetime.IsCancellationRequested) {
      var lap=Stopwatch.StartNew(); var current=CurrentRoutes();
      bool periodic=standby==0;
      // Starting from 0, a periodic lap sets standby to 29, and the 29 laps after it count down to
      // 0 again.
      standby=periodic ? standbyRounds-1 : standby-1;
      var prior=Snapshot; var fresh=await PlayerLineSelection.RefreshAsync(source,prior,current,periodic,Lifetime);
      Lifetime.ThrowIfCancellationRequested();
      // Manual is recalled from settings only for the first snapshot, so a later manual choice is
      // not overwritten on each refresh.
      if(Snapshot==null) Manual=fresh.Recall(settings); Snapshot=fresh; Notify();
      Lifetime.ThrowIfCancellationRequested();
      var lost=LostSessions(fresh,periodic);
      if(lost.Count>0) await ConfirmAndStartAsync(lost,current,prior,fresh,periodic,pending);
      // Awaiting a finished recovery rethrows any exception it let escape, which the catch below
      // records as the loop's failure.
      foreach(var t in pending.Where(t=>t.IsCompleted).ToArray()) { await t; pending.Remove(t); }
      // The lap is padded to the interval; a 1 ms floor keeps a slow lap from spinning without
      // yielding.
      var delay=interval-lap.Elapsed; await Task.Delay(delay>TimeSpan.Zero?delay:TimeSpan.FromMilliseconds(1),Lifetime);
    }} catch (OperationCanceledException ex) {
      // Cancellation not caused by this monitor's lifetime is treated as a real failure and
      // rethrown.
      if(!Lifetime.IsCancellationRequested) failure=ExceptionDispatchInfo.Capture(ex);
    } catch(Exception ex) { failure=ExceptionDispatchInfo.Capture(ex); }
    finally { Stop(); try { await Task.WhenAll(pending); } finally { Clear(); } }
    if(failure!=null) failure.Throw();
  }
  private HashSet<string> CurrentRoutes() {
    // Routes in use are those of live sessions plus those in recovery; with none, the refresh
    // still sees one route, taken from the manual choice, the selection or the first reading.
    var result=new HashSet<string>(watches.Where(w=>!w.Cancel.IsCancellationRequested && (!w.Stopped || w.Recovering)).Select(w=>w.Session.CurrentCode), StringComparer.Ordinal);
    if(result.Count==0 && Snapshot!=null && Snapshot.Readings.Count>0)
      result.Add(Snapshot.CurrentPreference(Manual) ?? Selected ?? Snapshot.Readings[0].Code);
    return result;
  }
  private Dictionary<Watch,string> LostSessions(PlayerLineSelection fresh,bool periodic) {
    var lost=new Dictionary<Watch,string>();
    foreach(var w in watches.ToArray()) {
      if(w.Recovering) continue;
      // Cancelled or stopped watches are dropped here, outside recovery, so their token sources
      // are disposed only once.
      if(w.Cancel.IsCancellationRequested || w.Stopped) { watches.Remove(w);w.Cancel.Dispose();continue; }
      if(recoverySuspended) continue;
      var reading=fresh.Readings.FirstOrDefault(r=>r.Code==w.Session.CurrentCode);
      // A session removed from the host's configuration is not evidence of an
      // outage, so retire it silently instead of logging in with a stale code.
      if(reading == null) { w.Stopped=true;continue; }
      if(!reading.Attempted) continue;
      if(reading.LatestSucceeded){w.Misses=0;continue;}
      // Misses climbs 1, 2, 3 and then stays at 3, and first is true only on the step from 2 to 3.
      // That step reports the loss at once; after it, the watch is reported again only on periodic
      // laps.
      bool first=w.Misses==2; w.Misses=Math.Min(3,w.Misses+1);
      if(w.Misses==3 && (first || periodic)) lost.Add(w,reading.Code);
    }
    return lost;
  }
  private async Task ConfirmAndStartAsync(Dictionary<Watch,string> lost,HashSet<string> current,
      PlayerLineSelection prior,PlayerLineSelection fresh,bool periodic,List<Task> pending) {
    // Alternates are routes not being lost that the prior snapshot also knew; on periodic laps
    // only routes in current use are rechecked.
    var unknown=fresh.Readings.Where(r=>lost.Values.All(code=>code!=r.Code)).ToArray();
    var alternates=unknown.Where(r=>prior!=null && prior.Readings.Any(p=>p.Code==r.Code) && (!periodic || current.Contains(r.Code))).Select(r=>r.Code).ToArray();
    if(alternates.Length>0) {
      var proof=await fresh.ConfirmAlternatesAsync(source,alternates,Lifetime);
      Lifetime.ThrowIfCancellationRequested(); Snapshot=fresh.WithConfirmed(proof); Notify();
    }
    foreach(var pair in lost) {
      var w=pair.Key;
      // The confirm step awaited, so each lost watch is checked again before recovery starts.
      if(recoverySuspended || w.Cancel.IsCancellationRequested ||
          w.Misses<3 || w.Stopped || w.Session.CurrentCode!=pair.Value) continue;
      // The manual route is preferred, then the lowest median among attempted readings.
      var next=Snapshot.Readings.Where(r=>r.Code!=pair.Value && r.Attempted && r.Median!=null)
        .OrderByDescending(r=>r.Code==Manual).ThenBy(r=>r.Median.Value).FirstOrDefault();
      if(next!=null) pending.Add(RecoverAsync(w,next.Code));
    }
  }
  private void Clear() {
    foreach(var w in watches) w.Cancel.Dispose();
    watches.Clear();Snapshot=null;Manual=null;finished=true;lifetime.Dispose();Notify();
  }
  private async Task RecoverAsync(Watch w,string next) {
    w.Recovering=true;w.Stopped=true;Notify();
    LoginResult result=LoginResult.Unavailable;
    bool released=false;
    using(var cap=CancellationTokenSource.CreateLinkedTokenSource(w.Cancel.Token)) {
    // recoveryLimit caps the whole recovery, including the release step and every login attempt.
    cap.CancelAfter(recoveryLimit); var token=cap.Token;
    try {
      token.ThrowIfCancellationRequested();
      var clock=Stopwatch.StartNew();
      if(!await AwaitHostAsync(w.Session.ReleaseLostGameAsync(token),token)) {
        // A failed release leaves the watch live at three misses, so the next periodic lap can try
        // again.
        w.Stopped=false;w.Misses=3;return;
      }
      released=true;
      // There are backoff.Length + 1 attempts; with the defaults that is three logins, waiting 2 s
      // and then 4 s between them.
      for(int attempt=0;attempt<=backoff.Length;attempt++) {
        token.ThrowIfCancellationRequested();
        // The route is confirmed again before each retry, and before the first attempt too if the
        // release took at least one interval.
        if(attempt!=0 || clock.Elapsed>=interval) {
          var fresh=await Snapshot.ConfirmAlternatesAsync(source,new[]{next},token);
          if(fresh.Select(next)!=next) { result=LoginResult.Unavailable;break; }
        }
        token.ThrowIfCancellationRequested();
        result=await AwaitHostAsync(w.Session.LoginAgainAsync(next,token),token);
        token.ThrowIfCancellationRequested();
        if(result == LoginResult.Online && w.Session.CurrentCode != next)
          { result=LoginResult.Unavailable;break; }
        if(result == LoginResult.Online) {w.Stopped=false;w.Misses=0;break;}
        if(attempt==backoff.Length)break;
        await Task.Delay(backoff[attempt],token);
      }
    } catch(OperationCanceledException) {
      // Cancellation of the capped token, whether from recoveryLimit or from the watch ending, is
      // reported as TimedOut.
      if(token.IsCancellationRequested) result=LoginResult.TimedOut; else throw;
    } catch(IOException) { result=LoginResult.Unavailable; }
    finally {
      w.Recovering=false; Notify();
      var finished=RecoveryFinished;
      // Only a recovery that released the game and whose watch is still alive reports a result.
      if(released && finished!=null && !w.Cancel.IsCancellationRequested) finished(result);
    }
    }
  }
  private sealed class Watch {
    internal readonly IRouteRecoverySession Session;
    internal int Misses;
    internal bool Recovering, Stopped;
    internal readonly CancellationTokenSource Cancel;
    internal Watch(IRouteRecoverySession session, CancellationToken lifetime) {
      Session = session;
      // The watch ends with either the monitor's lifetime or the session's own end.
      Cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime, session.Ended);
    }
  }

  private static async Task<T> AwaitHostAsync<T>(Task<T> operation,CancellationToken cancel) {
    // A host that has gone away must not be able to hold the monitor forever.
    var stopped=new TaskCompletionSource<bool>();
    using(cancel.Register(()=>stopped.TrySetResult(true))) {
      // If cancellation wins the race, the host call is left running and this method throws at
      // once.
      if(await Task.WhenAny(operation,stopped.Task)!=operation) {
        ObserveFailure(operation);
        cancel.ThrowIfCancellationRequested();
      }
      return await operation;
    }
  }
  private static void ObserveFailure(Task abandoned) =>
    // The caller stops waiting by design; mark the result observed without
    // turning that abandonment into an unobserved task failure.
    abandoned.ContinueWith(
      delegate(Task task) { task.Exception.Handle(delegate { return true; }); },
      CancellationToken.None,
      TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion |
        TaskContinuationOptions.NotOnCanceled,TaskScheduler.Default);
}
}
