namespace TelviRel.Updater;

/// Runs one startup-scheduled check and the recurring checks that follow it.
public static class UpdateSchedule {
  /// Minimum pause between background checks.
  public static readonly TimeSpan Interval=TimeSpan.FromHours(6);
  /// Executes immediately, then waits before repeating until cancellation occurs.
  public static async Task Run(Func<Task> check,CancellationToken token,
      Func<TimeSpan,CancellationToken,Task>? delay=null) {
    delay??=Task.Delay;
    try {
      while(!token.IsCancellationRequested) {
        // A failing check ends the loop, since only cancellation is caught.
        await check();
        await delay(Interval,token);
      }
    } catch(OperationCanceledException) when(token.IsCancellationRequested) { }
  }
}
