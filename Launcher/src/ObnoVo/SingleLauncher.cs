using System;
using System.Threading;
using System.Windows.Threading;

namespace ObnoVo {
    /// <summary>
    /// One launcher window per Windows user. The first start creates the named mutex and owns the
    /// window; a later start finds it, signals the owner's recall event and ends. Both names carry
    /// the user's domain and account name, so another user's launcher on the same machine is not affected. A new
    /// instance may be created after Dispose to take ownership again.
    /// </summary>
    internal sealed class SingleLauncher : IDisposable {
        private readonly Mutex gate;
        private readonly string recallName;
        private EventWaitHandle recall;
        private RegisteredWaitHandle waiting;
        internal bool IsOwner { get; private set; }
        internal SingleLauncher() {
            // A Windows account or domain name never holds '\', the namespace separator.
            string user=Environment.UserDomainName+"-"+Environment.UserName;
            recallName=@"Local\GartaRio-Launcher-Recall-"+user;
            bool created;
            // A mutex this start may not open belongs to this user's elevated launcher, which owns
            // the window: this start is then not the owner.
            try { gate=new Mutex(false,@"Local\GartaRio-Launcher-"+user,out created); }
            catch (UnauthorizedAccessException) { return; }
            IsOwner=created;
            // The owner makes its recall event at once, so a second start that comes before Listen
            // leaves the event set and the window comes forward as soon as it listens.
            if(IsOwner)recall=new EventWaitHandle(false,EventResetMode.AutoReset,recallName);
        }
        /// <summary>
        /// Asks the owner to bring its window forward. An owner that is gone or not yet reachable
        /// is left alone: this start ends either way.
        /// </summary>
        internal void Recall() {
            EventWaitHandle owner;
            try {
                if(!EventWaitHandle.TryOpenExisting(recallName,out owner))return;
            } catch (UnauthorizedAccessException) { return; }
            using (owner) owner.Set();
        }
        /// <summary>
        /// Owner only: every recall runs activate on the UI dispatcher.
        /// </summary>
        internal void Listen(Dispatcher ui,Action activate) {
            if(!IsOwner||recall==null||waiting!=null)throw new InvalidOperationException();
            waiting=ThreadPool.RegisterWaitForSingleObject(recall,delegate {
                ui.BeginInvoke(activate);
            },null,Timeout.Infinite,false);
        }
        public void Dispose() {
            if(waiting!=null)waiting.Unregister(null);
            waiting=null;
            if(recall!=null)recall.Dispose();
            recall=null;
            IsOwner=false;
            if(gate!=null)gate.Dispose();
        }
    }
}
