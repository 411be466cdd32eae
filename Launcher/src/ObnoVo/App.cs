/*
 * Contracts and enums for the launcher window, game host, route recovery and updates, plus an
 * update object for the case where updating is paused. WindowInstance keeps a single-instance
 * claim through SingleLauncher and can re-acquire it after a failed handoff.
 * DeferredLauncherUpdate hands the dispose of that claim to OrdinaryEntry.TryHandoff as the step
 * before starting the child. It reports Restart when a child was started or the claim is lost, and
 * otherwise reports the stored pause reason.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using GartaRio.Launcher;

namespace ObnoVo {
    internal interface IAssignedGameHost {
       Task<OwnedGameProcess> StartVerifiedAsync(string code,SecureString account,
            CancellationToken cancel);
        IRouteRecoverySession BindObservedReady(string code,OwnedGameProcess game);
    }
    internal interface ILauncherUpdate {
        string InstallationRoot { get; }
        string RecoveryNotice { get; }
        Task<UpdateStatus> CheckAsync(CancellationToken cancel);
        Task<UpdateStatus> ApplyAsync(IProgress<UpdateProgress> progress,
            CancellationToken cancel);
        Task<UpdateStatus> RepairAsync(IProgress<UpdateProgress> progress,
            CancellationToken cancel);
        void OpenFullDownload();
    }
    internal interface IDeferredLauncherUpdate : ILauncherUpdate {
        UpdateStatus PauseReason { get; }
    }
    internal interface IRouteRecoverySession {
        string CurrentCode { get; }
        CancellationToken Ended { get; }
       Task<bool> ReleaseLostGameAsync(CancellationToken cancel);
        Task<LoginResult> LoginAgainAsync(string code,CancellationToken cancel);
    }
    internal enum LaunchStep {
        Policy,Lease,Active,Sequence,Highest,Receipt,Shipped,Mismatch,Route,
        OpenGame,OpenParam,OpenComponent,MissingGame,MissingParam,
        MissingComponent,GameLength,ParamLength,ComponentLength,GameHash,
        ParamHash,ComponentHash,UnsafeComponent,ExtraComponent,
        RuntimeDirectories,Display,StartProcess
    }
    internal enum LoginResult {
        Ready,Denied,Maintenance,Unavailable,Full,Version,Additional,Invalid,
        Refused,Online,Disabled,NetworkBlocked,SecondaryUnavailable,ServerError,
        NoReport,TimedOut
    }
    internal enum LoginFieldProblem { Missing,AccountTooLong,PasswordTooLong,Invalid }
    /// <summary>
    /// Restart is what DeferredLauncherUpdate reports when this process should give way;
    /// Unavailable carries OrdinaryEntry pauses.
    /// </summary>
    internal enum UpdateResult { Current,Available,Unavailable,Failed,Cancelled,
        Restart,Blocked }
    internal enum UpdateStage { Download,Prepare,Verify,Switch }
    internal enum RoutePanelState { Measuring,Good,Fair,Down }
    internal enum PrimaryAction { Disabled,Login,Repair }
    internal sealed class WindowInstance : IDisposable {
        private System.Windows.Threading.Dispatcher dispatcher;
        private Action recall;
        /// <summary>
        /// When another process holds ownership, asks it to come forward and returns false.
        /// </summary>
        internal bool OwnOrRecall() {
            if(instance.IsOwner)return true;
            instance.Recall();
            return false;
        }
        /// <summary>
        /// Remembers the dispatcher and activation callback so RestoreAfterFailure can listen again
        /// with a fresh claim.
        /// </summary>
        internal void Listen(System.Windows.Threading.Dispatcher ui,Action activate) {
            dispatcher=ui;
            recall=activate;
            instance.Listen(ui,activate);
        }
        /// <summary>
        /// Must run on the dispatcher given to Listen, so Listen has to come first. If the claim
        /// still exists it reports current ownership. Otherwise it creates a new claim and listens
        /// only if this process wins it.
        /// </summary>
        internal bool RestoreAfterFailure() {
            dispatcher.VerifyAccess();
            if(instance!=null)return instance.IsOwner;
            instance=new SingleLauncher();
            if(!OwnOrRecall())return false;
            instance.Listen(dispatcher,recall);
            return true;
        }
        /// <summary>
        /// Nulling the field makes repeat calls no-ops and tells RestoreAfterFailure that a new
        /// claim is needed.
        /// </summary>
        public void Dispose() {
            if(instance==null)return;
            instance.Dispose();
            instance=null;
        }
        private SingleLauncher instance=new SingleLauncher();
    }
    internal sealed class DeferredLauncherUpdate : IDeferredLauncherUpdate {
        private readonly BridgeRoot root;
        private readonly WindowInstance instance;
        public string InstallationRoot { get { return root.Root; } }
        public string RecoveryNotice { get { return null; } }
        public UpdateStatus PauseReason { get; private set; }
        internal DeferredLauncherUpdate(BridgeRoot root,WindowInstance instance,
                UpdateStatus initial) {
            this.root=root;
            this.instance=instance;
            PauseReason=initial;
        }
        /// <summary>
        /// Runs synchronously and returns a completed task; cancellation is checked only on entry.
        /// </summary>
        public Task<UpdateStatus> CheckAsync(CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            bool handedOff=false;
            bool ownsWindow=true;
            try {
                UpdateStatus handoff;
                handedOff=OrdinaryEntry.TryHandoff(root,instance.Dispose,out handoff);
                // Keeps the constructor's reason when TryHandoff reports no pause, as when the
                // process already has ordinary rights.
                if(handoff!=null)PauseReason=handoff;
            } finally {
                // The finally also runs when TryHandoff rethrows, so the claim disposed by
                // beforeStart is re-acquired if possible.
                if(!handedOff)ownsWindow=instance.RestoreAfterFailure();
            }
            // Losing the claim to another instance is also reported as Restart.
            if(handedOff||!ownsWindow)
                return Task.FromResult(new UpdateStatus{Result=UpdateResult.Restart});
            return Task.FromResult(PauseReason);
        }
        /// <summary>
        /// Progress and cancellation are ignored; applying and repairing only repeat the current
        /// pause reason.
        /// </summary>
        public Task<UpdateStatus> ApplyAsync(IProgress<UpdateProgress> progress,
                CancellationToken cancel) {
            return Task.FromResult(PauseReason);
        }
        public Task<UpdateStatus> RepairAsync(IProgress<UpdateProgress> progress,
                CancellationToken cancel) {
            return Task.FromResult(PauseReason);
        }
        public void OpenFullDownload() { }
    }
    /// <summary>
    /// Fixed host and port constants; nothing here resolves or connects.
    /// </summary>
    internal static class BridgeEndpoint {
        internal const string Host="p.bridge.example";
        internal const int Port=24771;
    }
}
