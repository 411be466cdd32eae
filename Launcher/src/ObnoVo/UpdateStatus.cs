/*
 * Two holders whose values only code in this assembly sets: one for how an update ended, with its
 * code and message, the other for a stage with completed and total counts.
 */
namespace ObnoVo {
    internal sealed class UpdateStatus {
        public UpdateResult Result { get; internal set; }
        public string Code { get; internal set; }
        public string Message { get; internal set; }
        public long DownloadBytes { get; internal set; }
    }

    internal sealed class UpdateProgress {
        public UpdateStage Stage { get; internal set; }
        public long Completed { get; internal set; }
        public long Total { get; internal set; }
    }
}
