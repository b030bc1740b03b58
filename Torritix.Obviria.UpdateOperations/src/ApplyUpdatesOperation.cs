using System.Runtime.CompilerServices;
using System.Threading;
using Torritix.Obviria.Operations;

namespace Torritix.Obviria.Update.Operations
{
  /// <summary>
  /// Finds the applicable updates, downloads and installs them, then schedules a reboot or tells the
  /// user as the results require.
  /// </summary>
  internal class ApplyUpdatesOperation : UpdateOperation
  {
    private readonly bool _RebootConsent;

    public ApplyUpdatesOperation(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyInfo = null, [CallerMemberName] string invocationName = null)
      : base(new OperationRequest(applicationInfo, invocationName), proxyInfo)
    {
      _RebootConsent = rebootConsent;
    }

    /// <summary>
    /// The applicability stages; download and install report their items within the last one.
    /// </summary>
    protected override StageWeight[] StagesToPerform { get; } =
    {
      new StageWeight(ProgressStage.InventoryCollection, 10),
      new StageWeight(ProgressStage.WaitingForInventory, 30),
      new StageWeight(ProgressStage.PreProcessing, 60)
    };

    protected override OperationResult Main(CancellationToken cancellationToken)
    {
      var updates = GetPdkUpdatesWithCaching(UpdateOperationType.GetPdkUpdates, ApplicationName, null, null, false, cancellationToken);
      var result = Apply(Download(updates, cancellationToken), cancellationToken);
      ScheduleRebootIfNeeded(_RebootConsent, result.IsRebootRequired);
      ReportOperationComplete();
      return result;
    }
  }
}
