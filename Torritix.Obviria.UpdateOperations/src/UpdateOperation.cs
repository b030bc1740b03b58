/*
 * Drives the install side of update operations, plus the progress, scheduling and applicability
 * helpers that concrete operations build on. Download fetches each catalog package into the
 * download folder and checks its size, hash and signature; each successful result points at the
 * verified local file. Apply takes those results, drops failures and packages with missing
 * dependencies, and handles self-update packages across runs. It then installs plugin,
 * independent, dependency-ordered and BIOS packages in that sequence through Install, which runs
 * each package executable with retrying argument sets, and persists every non-plugin package still
 * without a result as pending. Progress is reported through weighted stages that must be entered
 * and exited in StagesToPerform order, and the package counters are shared by Install and
 * InstallPluginUpdates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Execution;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.ApplicationModel;
using Torritix.Obviria.FrameworkCore.ObjectExtension;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Operations;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Notifications;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Scheduler;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common.Model;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations
{
  /// <summary>
  /// Derived operations supply StagesToPerform and call Download, Apply and the stage methods. The
  /// progress and package counters live in instance fields and no method here resets them, so a
  /// second Apply on the same instance continues numbering where the first stopped.
  /// </summary>
  internal abstract class UpdateOperation : Operation
  {
    private static readonly ILog _Logger = LogManager.GetLogger(typeof(UpdateOperation));

    /// <summary>
    /// Pairs a progress stage with its relative weight. The weights are summed each time they are
    /// used, so they need not add up to any fixed total; a stage's share of the overall bar is its
    /// weight divided by that sum.
    /// </summary>
    protected class StageWeight
    {
      public StageWeight(ProgressStage stage, int weight)
      {
        Stage = stage;
        Weight = weight;
      }

      public ProgressStage Stage { get; private set; }

      public int Weight { get; private set; }
    }

    /// <summary>
    /// Ordered stage list for the concrete operation. EnterStage only moves its index forward
    /// through this array, so stages must be entered in array order; entering a stage that lies
    /// behind the current index, or is absent, pushes the index to the end. Example with weights
    /// 10, 30 and 60: entering the second stage reports 0.1, half way through it 0.25, and exiting
    /// it 0.4.
    /// </summary>
    protected abstract StageWeight[] StagesToPerform { get; }

    /// <summary>
    /// The proxy is kept for every network step below: package and plugin downloads, inventory
    /// collection, catalog configuration and applicability.
    /// </summary>
    protected UpdateOperation(OperationRequest operationRequest, ProxyInfo proxyInfo)
      : base(operationRequest)
    {
      ProxyInfo = proxyInfo;
    }

    protected ProxyInfo ProxyInfo { get; }

    /// <summary>
    /// Packages whose SharedModules list this id are treated as self-update packages, both among
    /// the downloaded packages and when filtering the persistent pending-install store.
    /// </summary>
    private const string TORRITIX_CORE_MODULE_ID = "107714";

    /// <summary>
    /// Denominator for install progress. Apply sets it to the installable package count, then
    /// raises it by the self-update packages still to be launched in this run; Install and
    /// InstallPluginUpdates read it for every package.
    /// </summary>
    private int _TotalPackage;

    /// <summary>
    /// Seconds between finding no active console session and the forced reboot that
    /// ScheduleRebootIfNeeded registers.
    /// </summary>
    private const int IMMEDIATE_REBOOT_INTERVAL = 30;

    /// <summary>
    /// Index into StagesToPerform of the stage last entered; the code here only ever increments it.
    /// </summary>
    private int _CurrentStageIndex;

    /// <summary>
    /// Sum of the weights of the stages before the current one after EnterStage, or up to and
    /// including it after ExitStage; UpdateStage adds the current stage's partial weight on top.
    /// </summary>
    private int _CompletedStageWeights;

    /// <summary>
    /// Starts at 1 and is post-incremented for each package that Install or InstallPluginUpdates
    /// reaches, including cancelled and skipped ones, so progress reads 1 of N for the first
    /// package.
    /// </summary>
    private int _CurrentPackage = 1;

    /// <summary>
    /// Decides whether a failed run should be retried with fewer switches. For a 3X package, exit
    /// codes 10 and 11 answer yes at once. Otherwise the package log is read: an empty or
    /// unreadable log answers no, and a case-insensitive search for any of three argument-error
    /// phrases decides. Each call that finds a non-empty log also writes one failed-install
    /// activity record carrying the whole log text.
    /// </summary>
    private bool IsDupArgumentError(TorritixUpdatePackageInfo package, int exitCode)
    {
      if (Updates.Is3XDup(package))
      {
        if (exitCode == 10 || exitCode == 11)
        {
          return true;
        }
      }

      var logFileContent = ReadLogFile(package);

      if (string.IsNullOrEmpty(logFileContent))
      {
        return false;
      }

      // The record is written with Reboot No and Status Failed whatever the exit code, because
      // this method is only called after a run whose result did not count as installed.
      _Logger.ActivityDiagnostic(ApplicationName, logFileContent, new LogPropertyDictionary
      {
        { "Type", "Install" },
        { "Process", "DUP" },
        { "ReleaseID", package.ReleaseId },
        { "Name", package.Name },
        { "VendorVersion", package.VendorVersion },
        { "Criticality", package.Criticality },
        { "Date", package.ReleaseDate },
        { "UpdateType", package.ComponentType },
        { "Category", package.Category.Name },
        { "Reboot", RebootRequiredEnum.No },
        { "ExitCode", exitCode },
        { "Status", InstallStatusEnum.Failed }
      });

      // Each phrase is a plain substring with no pattern characters, checked in order, and the
      // first hit returns true.
      var errorConvertingRx = Regex.Match(logFileContent, "error converting following parameter", RegexOptions.Compiled | RegexOptions.IgnoreCase);

      if (errorConvertingRx.Success)
      {
        return true;
      }

      var invalidOptionRx = Regex.Match(logFileContent, "invalid option", RegexOptions.Compiled | RegexOptions.IgnoreCase);

      if (invalidOptionRx.Success)
      {
        return true;
      }

      var invalidParamRx = Regex.Match(logFileContent, "invalid param", RegexOptions.Compiled | RegexOptions.IgnoreCase);

      if (invalidParamRx.Success)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Maps an exit code to a result. 0 is success; 2 means a reboot is required, as does 9 for 3X
    /// packages only; 6 means a reboot has started; every other value is a failure. Example: exit
    /// code 9 from a legacy package falls through to Failed, while the same code from a 3X package
    /// gives RebootRequired.
    /// </summary>
    private ApplyResultCode GetApplyResultCode(TorritixUpdatePackageInfo package, int exitCode)
    {
      if (exitCode == 0)
      {
        return ApplyResultCode.Success;
      }

      if ((exitCode == 2 || (Updates.Is3XDup(package) && exitCode == 9)))
      {
        return ApplyResultCode.RebootRequired;
      }

      if (exitCode == 6)
      {
        return ApplyResultCode.RebootStarted;
      }

      return ApplyResultCode.Failed;
    }

    /// <summary>
    /// Pairs the mapped code with the package so each result carries the package it describes.
    /// </summary>
    private UpdateComponentApplyResult GetUpdateComponentApplyResult(TorritixUpdatePackageInfo package, int exitCode)
    {
      return new UpdateComponentApplyResult(GetApplyResultCode(package, exitCode), package);
    }

    /// <summary>
    /// Recomputes the result code from the exit code and writes one text line plus one structured
    /// activity record. Both reboot outcomes count as a successful install with Reboot Yes. Only
    /// the failure branch logs at warning level and puts the exit code in the text line; the
    /// structured record always carries it.
    /// </summary>
    private void LogExecutionStatus(string applicationName, TorritixUpdatePackageInfo package, int exitCode)
    {
      InstallStatusEnum status;
      RebootRequiredEnum reboot;

      var result = GetApplyResultCode(package, exitCode);

      switch (result)
      {
        case ApplyResultCode.Success:
          _Logger.Info(string.Format("Install successful: '{0}' [{1}]", package.Name, package.ReleaseId));
          reboot = RebootRequiredEnum.No;
          status = InstallStatusEnum.Success;
          break;

        case ApplyResultCode.RebootRequired:
          _Logger.Info(string.Format("Install requires reboot: '{0}' [{1}]", package.Name, package.ReleaseId));
          reboot = RebootRequiredEnum.Yes;
          status = InstallStatusEnum.Success;
          break;

        case ApplyResultCode.RebootStarted:
          _Logger.Info(string.Format("Install is rebooting: '{0}' [{1}]", package.Name, package.ReleaseId));
          reboot = RebootRequiredEnum.Yes;
          status = InstallStatusEnum.Success;
          break;

        default:
          _Logger.Warn(string.Format("Install failed: '{0}' [{1}] (exit code = {2})", package.Name, package.ReleaseId, exitCode));
          reboot = RebootRequiredEnum.No;
          status = InstallStatusEnum.Failed;
          break;
      }

      _Logger.ActivityNormal(applicationName, $"Install Update: {package.ReleaseId} ({package.ComponentType})", new LogPropertyDictionary
      {
        {"Type","Install"},
        {"Process","DUP"},
        {"ReleaseID",package.ReleaseId},
        {"Name",package.Name},
        {"VendorVersion",package.VendorVersion},
        {"Criticality",package.Criticality},
        {"Date",package.ReleaseDate},
        {"UpdateType",package.ComponentType},
        {"Category",package.Category.Name},
        {"Reboot", reboot},
        {"ExitCode",exitCode},
        {"Status",status},
      });
    }

    /// <summary>
    /// Returns the package's log text, or an empty string when the path is blank, the file is
    /// missing, or all five reads throw. Attempts after the first wait a random 500 to 999
    /// milliseconds, since Random.Next excludes its upper bound, which spaces the retries out; a
    /// successful read breaks out at once.
    /// </summary>
    private string ReadLogFile(TorritixUpdatePackageInfo package)
    {
      var logFileContent = string.Empty;
      const int retry = 5;

      var logFile = Updates.DefaultLogPath(package);

      if (!string.IsNullOrWhiteSpace(logFile) && File.Exists(logFile))
      {
        for (var i = 1; i <= retry; i++)
        {
          _Logger.Info(string.Format("Reading log file attempt:{0} [{1}]", i, logFile));

          try
          {
            if (i > 1)
            {
              Thread.Sleep(new Random().Next(500, 1000));
            }

            logFileContent = File.ReadAllText(logFile);
          }
          catch (Exception ex)
          {
            _Logger.Error(string.Format("Error reading log file [{0}]", logFile));
            _Logger.Debug(string.Format("{0}", ex.StackTrace));
            // Moves on to the next attempt. After the fifth failure the loop ends and the empty
            // initial value is returned.
            continue;
          }

          break;
        }
      }
      else
      {
        _Logger.Error(string.Format("Invalid log file path [{0}]", logFile));
      }

      return logFileContent;
    }

    /// <summary>
    /// Turns download results into apply results. Each failed download yields a result mapped from
    /// its download code. The successful ones form the package list, which is filtered for missing
    /// dependencies, split into self-update packages, and installed in groups: plugin packages,
    /// independent packages, dependency chains by install order, then BIOS packages. Every
    /// non-plugin package still without a result is reported as PendingInstall and written to the
    /// pending-install store. The returned flag is true when any result's code counts as
    /// reboot-required.
    /// </summary>
    protected UpdatesApplyResult Apply(List<UpdateComponentDownloadResult> downloadResult, CancellationToken cancellationToken, Plugin.PluginManager globalPluginManager = null)
    {
      var applyResults = new List<UpdateComponentApplyResult>();

      // Failures are reported first, so every package that did not download still appears in the
      // results although nothing is installed for it.
      var downloadFailures = downloadResult.Where(results => results.Code != DownloadResultCode.Success)
        .ToList();

      if (downloadFailures.Count > 0)
      {
        var message = $"Package [{downloadFailures.Count}] failed to download'";
        _Logger.Info(message);
        _Logger.ActivityNormal(ApplicationName, message);
      }

      foreach (var notDownloaded in downloadFailures)
      {
        _Logger.Info($"Package '{notDownloaded.UpdateComponent.Name}' not downloaded, skipping apply");
        _Logger.ActivityNormal(ApplicationName, $"Package '{notDownloaded.UpdateComponent.Name}' not downloaded, skipping apply");

        var code = ApplyResultCode.Failed;

        // Signature and hash failures keep their own codes. Any other download code,
        // DownloadFailure included, becomes PackageNotDownloaded, so the Failed initial value is
        // always overwritten.
        switch (notDownloaded.Code)
        {
          case DownloadResultCode.FileSignatureFailure:
            code = ApplyResultCode.PackageVerifyFailed;
            break;

          case DownloadResultCode.FileHashFailure:
            code = ApplyResultCode.PackageHashFailed;
            break;

          default:
            code = ApplyResultCode.PackageNotDownloaded;
            break;
        }

        applyResults.Add(new UpdateComponentApplyResult(code, notDownloaded.UpdateComponent));
      }

      var packages = downloadResult.Where(results => results.Code == DownloadResultCode.Success)
        .Select(package => package.UpdateComponent).ToList();

      // A package is dropped when any identifier in its Requires list is missing from the
      // successfully downloaded packages. It gets a MissingDependencies result and never reaches
      // the install groups; a package with no Dependencies object is always kept.
      packages.RemoveAll(currentPackage =>
        {
          if (currentPackage.Dependencies != null)
          {
            foreach (var dependency in currentPackage.Dependencies.Requires)
            {
              if (!packages.Any(package => package.Identifier.Equals(dependency)))
              {
                applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.MissingDependencies, currentPackage));
                _Logger.Info($"Missing dependent package(s), skipping installation: {currentPackage.ReleaseId}, {currentPackage.Name}, {currentPackage.VendorVersion}");
                return true;
              }
            }
          }

          return false;
        }
      );

      // The null-conditional compared with true treats a package without SharedModules as not
      // self-update, instead of throwing.
      var selfUpdatePackages = packages.MoveAll(package => package.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) == true);

      // This is the progress denominator for the run; it is raised below only in the branch that
      // actually launches self-update packages.
      _TotalPackage = packages.Count;

      {
        var message = $"Found [{_TotalPackage}] installable package(s)";
        _Logger.Info(message);
        _Logger.ActivityNormal(ApplicationName, message);
      }

      {
        if (selfUpdatePackages.Count > 0)
        {
          {
            var message = $"Found [{selfUpdatePackages.Count}] self-update package(s)";
            _Logger.Info(message);
            _Logger.ActivityNormal(ApplicationName, message);
          }

          // Core-module entries already in the persistent pending store mark a self-update
          // deferred by an earlier run. Their presence decides whether self-updates are launched
          // now or only queued; a null from Get is treated like an empty list.
          var pendingPackages = PersistentPendingInstallUpdate.Get()?.PendingInstallUpdates.Where(item => item.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) == true).ToList();

          if (pendingPackages == null)
          {
            pendingPackages = new List<TorritixUpdatePackageInfo>();
          }

          if (pendingPackages.Count > 0)
          {
            // The store is refreshed with this run's self-update packages before anything is
            // launched.
            PersistentPendingInstallUpdate.Update(selfUpdatePackages);

            // Release ids that earlier runs recorded as launched; a null array from configuration
            // becomes an empty set.
            var selfUpdateInstalledReleaseIdSet = ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray.Pipe(item => item != null ? new HashSet<string>(item) : new HashSet<string>());

            // Example: with recorded ids {A} and self-update packages A and B, only B is launched
            // and only B is added to the progress total.
            var selfUpdatePackagesNotInstalled = selfUpdatePackages.Where(item => !selfUpdateInstalledReleaseIdSet.Contains(item.ReleaseId)).ToList();

            _TotalPackage += selfUpdatePackagesNotInstalled.Count;

            {
              var message = $"Updated [{_TotalPackage}] installable package(s) with self-update package(s) to install";
              _Logger.Info(message);
              _Logger.ActivityNormal(ApplicationName, message);
            }

            foreach (var update in selfUpdatePackagesNotInstalled)
            {
              var message = $"Installing '{update.Name}' self-update package'";
              _Logger.Info(message);
              _Logger.ActivityNormal(ApplicationName, message);

              // The release ID is persisted before Install runs, so a self-update that restarts
              // the service is treated as installed on the next run instead of being launched
              // again; one that returns without installing is unrecorded, reported and stays
              // pending.
              selfUpdateInstalledReleaseIdSet.Add(update.ReleaseId);

              ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

              // Install takes one package at a time here, so the recorded id can be rolled back
              // for exactly that package. Single holds because Install returns exactly one result
              // per package it is given.
              var installResult = Install(new List<TorritixUpdatePackageInfo> { update }, cancellationToken).Single();

              // A successful self-update adds no result inside this loop. It is reported after the
              // loop as RebootRequired, together with ids recorded by earlier runs.
              if (!new ApplyResultCodeUnit(installResult.Code).IsPackageInstalled)
              {
                selfUpdateInstalledReleaseIdSet.Remove(update.ReleaseId);

                ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

                applyResults.Add(installResult);
              }
            }

            // Example: B installed in this loop and A was recorded by an earlier run, so both are
            // in the set. Both are removed from it and from the pending store, and both get
            // RebootRequired results. A failed C was already taken out of the set and is not
            // removed from the pending store here.
            var selfUpdatePackagesAlreadyInstalled = selfUpdatePackages.Where(item => selfUpdateInstalledReleaseIdSet.Contains(item.ReleaseId)).ToList();

            if (selfUpdatePackagesAlreadyInstalled.Count > 0)
            {
              // Clearing these ids keeps the set limited to launches whose outcome has not yet
              // been reported.
              selfUpdatePackagesAlreadyInstalled.ForEach(item => selfUpdateInstalledReleaseIdSet.Remove(item.ReleaseId));

              ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

              PersistentPendingInstallUpdate.Remove(selfUpdatePackagesAlreadyInstalled);

              applyResults.AddRange(selfUpdatePackagesAlreadyInstalled.Select(item => new UpdateComponentApplyResult(ApplyResultCode.RebootRequired, item)));
            }
          }
          else
          {
            // No self-update was deferred earlier, so this run clears the recorded ids and only
            // queues the packages: Reset when the store is empty, Update otherwise. Every
            // self-update is reported as PendingReboot and nothing is launched.
            ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = null;

            if (PersistentPendingInstallUpdate.IsEmpty)
            {
              PersistentPendingInstallUpdate.Reset(ApplicationInfo, selfUpdatePackages);
            }
            else
            {
              PersistentPendingInstallUpdate.Update(selfUpdatePackages);
            }

            foreach (var update in selfUpdatePackages)
            {
              var message = $"Pending self-update installation '{update.Name}', will get installed in sometime";
              _Logger.Info(message);
              _Logger.ActivityNormal(ApplicationName, message);
              applyResults.Add(
                new UpdateComponentApplyResult(ApplyResultCode.PendingReboot, update));
            }
          }
        }
        else
        {
          var message = "Found [0] self-update packages";
          _Logger.Info(message);
          _Logger.ActivityNormal(ApplicationName, message);
        }

        // installs plugin updates
        if (globalPluginManager != null)
        {
          // Without a plugin manager, plugin packages are neither installed here nor counted as
          // remaining below, so they get no result at all.
          var pluginPackages = packages.Where(update => update.PluginId.HasValue).ToList();

          if (pluginPackages.Count > 0)
          {
            var pluginApplyResults = InstallPluginUpdates(pluginPackages, globalPluginManager, cancellationToken);
            applyResults.AddRange(pluginApplyResults);
          }
        }

        // installs other updates
        var otherPackages = packages.Where(update => !update.HasDependency && !update.IsDependency && update.Category != Category.Bios && !update.PluginId.HasValue)
          .ToList();

        // Packages in a dependency relation, BIOS-category packages and plugin packages are left
        // to later groups. The rest install ordered by SortOrder, with ties broken by ReleaseId.
        if (otherPackages.Count > 0)
        {
          var results = Install(otherPackages
            .OrderBy(pkg => pkg.SortOrder)
            .ThenBy(pkg => pkg.ReleaseId).ToList(), cancellationToken);

          applyResults.AddRange(results);
        }

        // install updates which have dependencies, hierarchically
        var dependentUpdatesToInstall = GetDependencyUpdatesToInstall(packages);

        // The map holds an install order for each dependency package to install; order 0 goes
        // first, then 1 and so on, and each group is sorted like the independent packages.
        // Dependency packages absent from the map get no result here and are later reported as
        // pending.
        if (dependentUpdatesToInstall != null && dependentUpdatesToInstall.Count > 0)
        {
          var maxInstallOrder = dependentUpdatesToInstall.Max(order => order.Value);

          // Every value up to the maximum is visited, so a gap in the orders just produces an
          // empty group that is skipped.
          for (int installOrder = 0; installOrder <= maxInstallOrder; installOrder++)
          {
            //filter the updates according to installation order
            var componentsToInstall = dependentUpdatesToInstall.Where(installOrderValue => installOrderValue.Value == installOrder).Select(package => package.Key).ToList();

            if (componentsToInstall.Count > 0)
            {
              var results = Install(componentsToInstall
                  .OrderBy(pkg => pkg.SortOrder)
                  .ThenBy(pkg => pkg.ReleaseId)
                  .ToList(), cancellationToken);

              applyResults.AddRange(results);
            }
          }
        }

        // installs bios updates
        var biosPackages = packages.Where(update => update.Category == Category.Bios && !update.PluginId.HasValue)
          .ToList();

        // BIOS-category packages run last, in list order without sorting.
        if (biosPackages.Count > 0)
        {
          var results = Install(biosPackages, cancellationToken);
          applyResults.AddRange(results);
        }

        // Any package with a result, successful or not, is excluded; Except compares through the
        // package type's own equality.
        var installedPackages = applyResults.Select(result => result.UpdateComponent);
        var remainingPackages = packages.Except(installedPackages).Where(update => !update.PluginId.HasValue).ToList();

        foreach (var update in remainingPackages)
        {
          var message = $"Pending installation '{update.Name}', will get installed after reboot'";
          _Logger.Info(message);
          _Logger.ActivityNormal(ApplicationName, message);
          applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.PendingInstall, update));
        }

        // Chooses between Reset with the application info and Update, by the same empty check used
        // for self-updates above.
        if (PersistentPendingInstallUpdate.IsEmpty)
        {
          PersistentPendingInstallUpdate.Reset(ApplicationInfo, remainingPackages);
        }
        else
        {
          PersistentPendingInstallUpdate.Update(remainingPackages);
        }

        // Example: results Success, PendingInstall and RebootRequired give a true reboot flag
        // because of the last entry; ApplyResultCodeUnit decides which codes count.
        return new UpdatesApplyResult(applyResults, applyResults.Any(item => new ApplyResultCodeUnit(item.Code).IsRebootRequired));
      }
    }

    /// <summary>
    /// Installs packages one by one and returns exactly one result per package, in input order.
    /// Each package is first counted in progress. It is skipped with its own code if the operation
    /// is cancelled, if it needs a power adapter that is not connected, or if it affects TPM
    /// measurements while drive encryption uses the TPM. In demo or test mode the file is first
    /// turned into a demo package. The install runs under a per-package telemetry object that sends
    /// a started event and then a completed or failed event.
    /// </summary>
    List<UpdateComponentApplyResult> Install(IEnumerable<TorritixUpdatePackageInfo> packages, CancellationToken cancellationToken)
    {
      var applyResults = new List<UpdateComponentApplyResult>();

      foreach (var package in packages)
      {
        UpdateStage(_CurrentPackage++, _TotalPackage, package.Name);

        // Cancellation does not throw here: each remaining package still gets an
        // OperationCancelled result, so callers see every package accounted for.
        if (cancellationToken.IsCancellationRequested)
        {
          var message = $"Operation canceled by user. Package '{package.Name}' will not be installed";
          _Logger.ActivityNormal(ApplicationName, message);
          _Logger.Info(message);
          applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.OperationCancelled, package));
          continue;
        }

        if (Updates.RequiresPowerAdapter(package) && !LocalSystem.IsPowerAdapterConnected())
        {
          var message = $"Package '{package.Name}' requires an attached power adapter, skipping installation";
          _Logger.ActivityNormal(ApplicationName, message);
          _Logger.Info(message);
          applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.MissingPowerAdapter, package));
          continue;
        }

        if (Updates.AffectsTpmMeasurements(package) && LocalSystem.IsBitLockerEnabled() && LocalSystem.IsTrustedPlatformModuleUtilized())
        {
          var message = $"Package '{package.Name}' may lock user out of operating system while BitLocker and Trusted Platform Module are in use, disable before applying this update";
          _Logger.ActivityNormal(ApplicationName, message);
          _Logger.Info(message);
          applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.BitLockerProtected, package));
          continue;
        }

        // Demo and test mode use the same install path as real packages, but MakeDemoPackage must
        // succeed first; on failure the package file is deleted and the package is reported
        // Failed.
        if (ServiceCfg.DemoMode.IsEnabled || Settings.General.TestMode)
        {
          if (!Updates.MakeDemoPackage(package))
          {
            _Logger.Warn(string.Format(
              "Install, Failed '{0}' [{1}], error making demo DUP",
              package.Name, package.File));
            _Logger.ActivityNormal(ApplicationName, $"Failed to install '{package.Name}', error making demo DUP");
            applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.Failed, package));
            Updates.TryDeleteFile(package.File);
            continue;
          }
        }

        // The application's own consent wins whenever it is set, and only a null falls back to the
        // user setting. This value drives the telemetry object, while the BIOS record below checks
        // the application value alone.
        bool consentValue = ApplicationInfo.TelemetryConsent ?? Settings.General.UserConsent;
        string secureLocation = Settings.General.TelemetryHoldingDirectory;

        _Logger.Info(string.Format("Torritix Improvement Program Participation: {0}", consentValue));

        WebProxy proxy = ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"));

        // One telemetry object per package, disposed when that package's handling ends, including
        // on the continue after a success.
        using (var platinumEventing = new PlatinumEventing(ApplicationName, ApplicationVersion, secureLocation, proxy, consentValue, 60))
        {
          platinumEventing.SendUpdateStartedEvent("N/A", package.ComponentType.Name, package.ReleaseId, "N/A");

          _Logger.Info(string.Format("Installing '{0}' [{1}]", package.Name, package.File));
          _Logger.ActivityNormal(ApplicationName, $"Installing '{package.Name}' [{package.ReleaseId}]");

          UpdateComponentApplyResult updateComponentApplyResult;
          int exitCode = 0;

          // Category picks the retry strategy. BIOS and firmware packages retry up to three times
          // on any non-installed result. 3X packages retry once, with bare switches, and only on
          // an argument error. Other packages step down through two retries, each made only on an
          // argument error.
          if (package.Category == Category.Bios || package.Category == Category.Firmware)
          {
            // Example: a firmware package that keeps failing runs attempts 1 and 2 with /s /f and
            // the log switch, then attempt 3 with /s /f only. The third result is kept whatever it
            // is.
            updateComponentApplyResult = ExecuteBiosFirmwareDup(package, out exitCode, 1);
            var code = new ApplyResultCodeUnit(updateComponentApplyResult.Code);
            if (!code.IsPackageInstalled)
            {
              // Second chance simple attempt
              updateComponentApplyResult = ExecuteBiosFirmwareDup(package, out exitCode, 2);
              code = new ApplyResultCodeUnit(updateComponentApplyResult.Code);
            }
            if (!code.IsPackageInstalled)
            {
              // Third chance last ditch attempt
              updateComponentApplyResult = ExecuteBiosFirmwareDup(package, out exitCode, 3);
            }
          }
          else if (Updates.Is3XDup(package))
          {
            // A failed 3X run whose exit code or log signals an argument error is rerun through
            // the legacy path with /s alone.
            updateComponentApplyResult = Execute3XDup(package, out exitCode);
            var code = new ApplyResultCodeUnit(updateComponentApplyResult.Code);
            if (!code.IsPackageInstalled)
            {
              if (IsDupArgumentError(package, exitCode))
              {
                updateComponentApplyResult = ExecuteLegacyDup(package, out exitCode, 3);
              }
            }
          }
          else
          {
            // Attempt 1 passes /s /f, adds /i for application packages, and adds the log switch;
            // attempt 2 drops /f and /i; attempt 3 passes only /s.
            updateComponentApplyResult = ExecuteLegacyDup(package, out exitCode, 1);
            var code = new ApplyResultCodeUnit(updateComponentApplyResult.Code);
            if (!code.IsPackageInstalled)
            {
              if (IsDupArgumentError(package, exitCode))
              {
                updateComponentApplyResult = ExecuteLegacyDup(package, out exitCode, 2);
                code = new ApplyResultCodeUnit(updateComponentApplyResult.Code);
              }
            }
            // When attempt 2 was skipped, code still holds attempt 1's result, and the
            // argument-error check runs again on the same exit code and log.
            if (!code.IsPackageInstalled)
            {
              if (IsDupArgumentError(package, exitCode))
              {
                updateComponentApplyResult = ExecuteLegacyDup(package, out exitCode, 3);
              }
            }
          }

          // Only the final attempt's result is kept; earlier attempts appear only in the logs.
          applyResults.Add(updateComponentApplyResult);

          // On success the downloaded file is deleted. On failure it stays on disk, and the
          // release id is remembered in the ignore list with a false flag and the current time.
          if (new ApplyResultCodeUnit(updateComponentApplyResult.Code).IsPackageInstalled)
          {
            platinumEventing.SendUpdateCompletedEvent("N/A", package.ComponentType.Name, package.ReleaseId, "N/A", exitCode.ToString(), "N/A");

            if (ApplicationInfo.TelemetryConsent == true && package.ComponentType == ComponentType.Bios)
            {
              // Stored as JSON in the service configuration only when the application explicitly
              // consented and the component type, not the category, is BIOS.
              ServiceCfg.Eventing.BiosUpdatedInfo = new BiosUpdatedInfo(ApplicationName, ApplicationVersion, package.VendorVersion, package.ReleaseId).ToJsonString();
            }

            Updates.TryDeleteFile(package.File);
            continue;
          }
          else
          {
            IgnoreList.RememberInstalledUpdate(package.ReleaseId, false, DateTime.Now);

            platinumEventing.SendUpdateFailedEvent("N/A", package.ComponentType.Name, package.ReleaseId, "N/A", exitCode.ToString(), "N/A");
          }
        }
      }

      return applyResults;
    }

    /// <summary>
    /// Runs a 3X package with /s /f and a log switch naming the package's default log path, quoted
    /// so a path with spaces stays one argument. The exit code is read from the execution after
    /// Start and returned both as the out value and through the mapped result. Example arguments:
    /// /s /f /l="&lt;log path&gt;".
    /// </summary>
    private UpdateComponentApplyResult Execute3XDup(TorritixUpdatePackageInfo package, out int exitcode)
    {
      var logFile = string.Format("\"{0}\"", Updates.DefaultLogPath(package));
      var argument = string.Format("/s /f /l={0}", logFile);

      _Logger.Info(string.Format("Execute3XDup, arguments: {0}", argument));

      var execution = ExecutionFactory.CreateExecution(package.File, argument);
      execution.Start();

      exitcode = execution.ExitCode;
      LogExecutionStatus(ApplicationName, package, execution.ExitCode);

      return GetUpdateComponentApplyResult(package, execution.ExitCode);
    }

    /// <summary>
    /// Builds the argument string from the attempt number. Example for an application package:
    /// attempt 1 gives /s /f /i /l="&lt;log path&gt;", attempt 2 gives /s /l="&lt;log path&gt;",
    /// and attempt 3 gives /s with a trailing space. Any other attempt number behaves like attempt
    /// 3.
    /// </summary>
    private UpdateComponentApplyResult ExecuteLegacyDup(TorritixUpdatePackageInfo package, out int exitcode, int attempt)
    {
      var argument = "/s ";

      var logFile = string.Format("\"{0}\"", Updates.DefaultLogPath(package));

      if (attempt == 1)
      {
        argument += "/f ";

        if (package.Category == Category.Application)
        {
          argument += "/i ";
        }
      }

      if (attempt == 1 || attempt == 2)
      {
        argument += string.Format("/l={0}", logFile);
      }

      _Logger.Info(string.Format("ExecuteLegacyDup (attempt = {0}), arguments: {1}", attempt, argument));

      var execution = ExecutionFactory.CreateExecution(package.File, argument);
      execution.Start();

      exitcode = execution.ExitCode;
      LogExecutionStatus(ApplicationName, package, execution.ExitCode);

      return GetUpdateComponentApplyResult(package, execution.ExitCode);
    }

    /// <summary>
    /// Always passes /s /f and adds the log switch on attempts 1 and 2. For BIOS-category packages
    /// it appends the configured BIOS password, if any, after the rest. The log line that shows the
    /// arguments is written before the password is appended and shows it masked.
    /// </summary>
    private UpdateComponentApplyResult ExecuteBiosFirmwareDup(TorritixUpdatePackageInfo package, out int exitcode, int attempt)
    {
      var argument = "/s /f ";

      var logFile = string.Format("\"{0}\"", Updates.DefaultLogPath(package));

      if (attempt == 1 || attempt == 2)
      {
        argument += string.Format("/l={0}", logFile);
      }

      if (package.Category == Category.Bios && string.IsNullOrEmpty(Settings.General.BIOSPassword) == false)
      {
        _Logger.Info(string.Format("ExecuteBiosFirmwareDup (attempt = {0}), arguments: {1} /p=********", attempt, argument));
        // Double quotes inside the password are escaped with a backslash so the quoted switch
        // stays intact; a value a"b is passed as /p="a\"b".
        var biosPassword = Settings.General.BIOSPassword.Replace("\"", "\\\"");
        argument += $" /p=\"{biosPassword}\"";
      }
      else
      {
        _Logger.Info(string.Format("ExecuteBiosFirmwareDup (attempt = {0}), arguments: {1}", attempt, argument));
      }

      var execution = ExecutionFactory.CreateExecution(package.File, argument);
      execution.Start();

      exitcode = execution.ExitCode;

      // Demo mode replaces the real exit code with 2 after the run, so the package is logged and
      // reported as installed with a reboot required. Only the configuration demo flag does this,
      // not the test-mode setting.
      if (ServiceCfg.DemoMode.IsEnabled)
      {
        _Logger.Debug($"Demo Mode: Forcing exit code to 'RequiresReboot' for package of type '{package.Category}'");
        exitcode = 2;
      }

      LogExecutionStatus(ApplicationName, package, exitcode);

      return GetUpdateComponentApplyResult(package, exitcode);
    }

    /// <summary>
    /// Assigns install orders to packages in dependency relations, leaving out BIOS component
    /// types. Roots are packages that others require but that require nothing; each root gets order
    /// 0. Unless a root needs a reboot to continue, the packages requiring it are walked upward by
    /// GetDependencyUpdatesForCurrentRun with a fresh counter starting at 1, and each root's result
    /// is merged into the accumulated map.
    /// </summary>
    private Dictionary<TorritixUpdatePackageInfo, int> GetDependencyUpdatesToInstall(List<TorritixUpdatePackageInfo> updatePackages)
    {
      if (updatePackages == null)
      {
        // A null list is rejected, while an empty list returns an empty map.
        throw new ArgumentNullException("updatePackages", "Invalid update package list");
      }

      var updateInstallOrder = new Dictionary<TorritixUpdatePackageInfo, int>();

      if (updatePackages.Count == 0)
      {
        return updateInstallOrder;
      }

      var updateComponentsWithDependencies = updatePackages.Where(update => update.HasDependency || update.IsDependency)
        .Where(update => update.ComponentType != ComponentType.Bios).ToList();

      var dependentUpdates = updateComponentsWithDependencies.Where(update => update.IsDependency).Where(update => !update.HasDependency).ToList();

      if (dependentUpdates.Count > 0)
      {
        foreach (var singleDependentUpdate in dependentUpdates)
        {
          // The counter restarts for every root, so order values are relative to each root's chain
          // until the merge.
          int counter = 1;
          var dependencyUpdateOrder = new Dictionary<TorritixUpdatePackageInfo, int>();
          updateInstallOrder.Add(singleDependentUpdate, 0);
          _Logger.Debug(string.Format("The update {0} is added for installation, and its install order is 0", singleDependentUpdate.ReleaseId));

          // A root that needs a reboot to continue installs alone in this run; the packages
          // requiring it get no order and end up reported as pending installation.
          if (!singleDependentUpdate.IsRebootRequiredToContinue)
          {
            GetDependencyUpdatesForCurrentRun(singleDependentUpdate, updatePackages, ref dependencyUpdateOrder, ref counter);

            if (dependencyUpdateOrder != null && dependencyUpdateOrder.Count > 0)
            {
              // A package reached from several roots keeps its highest order, so it installs after
              // every chain it requires.
              updateInstallOrder = updateInstallOrder.Concat(dependencyUpdateOrder).GroupBy(updatePkg => updatePkg.Key).ToDictionary(orders => orders.Key, orders => orders.Max(order => order.Value));
            }
          }
        }
      }

      return updateInstallOrder;
    }

    /// <summary>
    /// Depth-first walk from a node to the packages naming it in RequiredBy. Each such package that
    /// does not need a reboot is added at the current counter value unless already present. If it
    /// is itself required by others, the counter rises by one and the walk continues from it. The
    /// counter is passed by ref, so it keeps growing across siblings. Example: root R required by A
    /// and B, A required by C: A gets 1, the counter becomes 2, C gets 2, then B also gets 2.
    /// </summary>
    private void GetDependencyUpdatesForCurrentRun(
      TorritixUpdatePackageInfo node,
      List<TorritixUpdatePackageInfo> updatePackages,
      ref Dictionary<TorritixUpdatePackageInfo, int> updates,
      ref int counter)
    {
      if (node?.Dependencies?.RequiredBy?.Count > 0)
      {
        var parentDependencyUpdates = updatePackages.Where(updatePkg => node.Dependencies.RequiredBy.Any(parentDepComponent => parentDepComponent == updatePkg.Identifier)).ToList();

        if (parentDependencyUpdates.Count > 0)
        {
          foreach (var parentDepPackage in parentDependencyUpdates)
          {
            // A package that needs a reboot to continue ends the walk on its branch: it is not
            // added, and the packages requiring it are not visited.
            if (!parentDepPackage.IsRebootRequiredToContinue)
            {
              var updatePackage = updatePackages.FirstOrDefault(update => update.ReleaseId == parentDepPackage.ReleaseId);

              if (updatePackage != null)
              {
                // An already added package keeps its first order but is still walked again when it
                // has dependents, which can add those dependents at higher orders.
                if (!updates.ContainsKey(updatePackage))
                {
                  updates.Add(updatePackage, counter);
                  _Logger.Debug(string.Format("The update {0} is added for installation, and its install order is {1}", updatePackage.ReleaseId, counter));
                }
                if (parentDepPackage.Dependencies?.RequiredBy?.Count > 0)
                {
                  counter += 1;
                  GetDependencyUpdatesForCurrentRun(updatePackage, updatePackages, ref updates, ref counter);
                }
              }
            }
          }
        }
      }
    }

    // Plugin install based updates
    private List<UpdateComponentApplyResult> InstallPluginUpdates(List<TorritixUpdatePackageInfo> packages, Plugin.PluginManager globalPluginManager, CancellationToken cancellationToken)
    {
      // Installs plugin packages through the plugins themselves rather than by running a file. It
      // reads the plugin request data cached during applicability and pairs each package with the
      // plugin whose UniqueID equals its PluginId, across the global plugins and, when cached, the
      // local ones. Each plugin gets a response listing every requested file as unchanged when it
      // is valid and present, otherwise as not found. When the cache holds no data the returned
      // list is empty.
      var applyResults = new List<UpdateComponentApplyResult>();

      var cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);

      var data = cache.GetData();

      if (data != null)
      {
        IEnumerable<PluginHood> pluginHoodToInstallFrom;

        if (data.LocalPluginManager != null)
        {
          pluginHoodToInstallFrom = globalPluginManager.PluginHoodList.Concat(data.LocalPluginManager.PluginHoodList);
        }
        else
        {
          pluginHoodToInstallFrom = globalPluginManager.PluginHoodList;
        }

        foreach (var pluginHood in pluginHoodToInstallFrom)
        {

          // Scenario: wanted to avoid exception for the scenario where OiP scan was on-going and Local Plugin was attempting to parse plugins
          try
          {
            foreach (var update in packages.Where(item => item.PluginId.Equals(pluginHood.Plugin.UniqueID)))
            {
              var responseItemList = new List<ResponseItemInfo>();
              // The group comes from cached request info keyed by plugin id; a missing key throws
              // and is handled by the outer catch, which marks this plugin's unreported packages
              // Failed.
              var groupInfo = data.ComponentRequestInfoDictionary[update.PluginId.Value].GetGroup(update.Identifier);

              foreach (var requestItem in groupInfo.RequestItemList)
              {
                var state = ResponseState.DataNotFound;

                if (requestItem.IsValid(pluginHood.PluginContext) && File.Exists(requestItem.FilePathName))
                {
                  state = ResponseState.DataUnchanged;
                }

                var responseItemInfo = requestItem.ToResponseItemInfoWithValidation(pluginHood.PluginContext, state);
                responseItemList.Add(responseItemInfo);
                // The plugin context is told each item's state, at the update host stage, before
                // the update call.
                pluginHood.PluginContext.OnStateChanged(new StateChangedEventArgs(HostStage.Update, responseItemInfo));
              }

              UpdateStage(_CurrentPackage++, _TotalPackage, groupInfo.Name);

              if (cancellationToken.IsCancellationRequested)
              {
                var message = $"Operation canceled by user. Plugin update '{groupInfo.Name}' will not be installed";
                _Logger.ActivityNormal(ApplicationName, message);
                _Logger.Info(message);
                applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.OperationCancelled, update));
              }
              else
              {
                _Logger.Info($"Installing {groupInfo.RequestItemList.Count} files for Plugin update '{groupInfo.Name}'");
                _Logger.ActivityNormal(ApplicationName, $"Installing {groupInfo.RequestItemList.Count} files for Plugin update '{groupInfo.Name}'");

                // Demo and test mode report success without calling the plugin.
                if (ServiceCfg.DemoMode.IsEnabled || Settings.General.TestMode)
                {
                  _Logger.Debug($"Demo Mode: Skipping installation of the {groupInfo.RequestItemList.Count} files for Plugin update '{groupInfo.Name}' because we are in demo mode");
                  applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.Success, update));
                }
                else
                {
                  try
                  {
                    var progressCallback = new MarshalProgress<UpdateProgressInfo>();
                    // Result blocks until the plugin's update finishes; a cancellation arrives
                    // wrapped in an AggregateException and is handled below.
                    var result = pluginHood.Plugin.UpdateAsync(new ResponseInfo(responseItemList.AsReadOnly()), progressCallback, cancellationToken).Result;

                    // The plugin decides whether a reboot is needed; RebootRequired then feeds the
                    // reboot flag that Apply returns.
                    if (result.RebootSystem)
                    {
                      var message = $"Installed (requires reboot) {groupInfo.RequestItemList.Count} files for Plugin - '{update.Description}' Pluginid - '{update.PluginId}' Group - '{groupInfo.Description}' Groupid - '{groupInfo.UniqueID}'";
                      _Logger.Info(message);
                      _Logger.ActivityNormal(ApplicationName, message);
                      applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.RebootRequired, update));
                    }
                    else
                    {
                      var message = $"Installed {groupInfo.RequestItemList.Count} files for Plugin - '{update.Description}' Pluginid - '{update.PluginId}' Group - '{groupInfo.Description}' Groupid - '{groupInfo.UniqueID}'";
                      _Logger.Info(message);
                      _Logger.ActivityNormal(ApplicationName, message);
                      applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.Success, update));
                    }
                  }
                  catch (AggregateException ae)
                  {
                    if (ae.InnerException is TaskCanceledException)
                    {
                      var message = $"Operation canceled by user. Plugin update '{groupInfo.Name}' will not be installed";
                      _Logger.ActivityNormal(ApplicationName, message);
                      _Logger.Info(message);
                      applyResults.Add(new UpdateComponentApplyResult(ApplyResultCode.OperationCancelled, update));
                    }
                    else
                    {
                      // Any other failure leaves through the outer catch for this plugin.
                      throw;
                    }
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            _Logger.Error(string.Format("### Exception of type {0} was thrown ###\r\n{1}", ex.GetType().FullName, ex));
            // Every package of this plugin without a result yet becomes Failed, so packages
            // already reported keep their first result and the loop moves on to the next plugin.
            applyResults.AddRange(packages.Where(item => item.PluginId.Equals(pluginHood.Plugin.UniqueID) && applyResults.All(result => result.UpdateComponent != item))
              .Select(item => new UpdateComponentApplyResult(ApplyResultCode.Failed, item)));
          }
        }
      }

      return applyResults;
    }

    /// <summary>
    /// Checks a plugin file against its expected hash, deleting the file and returning false on a
    /// mismatch or on any exception. The expected bytes become uppercase hex, two digits per byte,
    /// so bytes 0x0A and 0xFF give 0AFF. That text is compared through VerificationProvider with
    /// the algorithm mapped by Updates.MapHash. A null hash or null hash data throws inside the
    /// loop and ends in the catch, with the same delete and false.
    /// </summary>
    protected bool VerifyPluginDownload(ComponentRequestItemInfo itemInfo)
    {
      var isDownloadVerified = true;

      _Logger.Info($"Verifying check sum: {itemInfo.FilePathName}");

      try
      {
        var sb = new StringBuilder();

        foreach (var b in itemInfo?.Hash?.Data)
        {
          sb.Append(b.ToString("X2"));
        }

        if (itemInfo.Hash?.Data == null || !VerificationProvider.VerifyHash(itemInfo.FilePathName, sb?.ToString(), Updates.MapHash(itemInfo.Hash.AlgorithmName)))
        {
          _Logger.Warn($"Plugin file '{itemInfo.FilePathName}' has invalid check sum [{itemInfo.Hash.AlgorithmName.ToString()}] [{sb}]");
          _Logger.ActivityNormal(ApplicationName, $"Plugin file '{itemInfo.FilePathName}' has invalid check sum.");
          isDownloadVerified = false;
          Updates.TryDeleteFile(itemInfo.FilePathName);
        }
        else
        {
          _Logger.Info($"Verfied check sum: {itemInfo.FilePathName}");
        }
      }
      catch (Exception ex)
      {
        _Logger.Error($"Error verifying plugin file '{itemInfo.FilePathName}', [{ex.StackTrace}]");
        Updates.TryDeleteFile(itemInfo.FilePathName);
        isDownloadVerified = false;
      }

      return isDownloadVerified;
    }

    /// <summary>
    /// Makes sure both download folders exist, then handles regular packages and plugin packages in
    /// turn, numbering progress across both. A regular package is downloaded only when its file is
    /// absent, but it is always checked for size, hash and signature. Any failure deletes the local
    /// file. A success returns a copy of the package info whose File is the full local path, which
    /// Install later executes. Cancellation throws out of the method, so results gathered so far do
    /// not reach the caller.
    /// </summary>
    protected List<UpdateComponentDownloadResult> Download(List<TorritixUpdatePackageInfo> packages, CancellationToken cancellationToken)
    {
      try
      {
        if (Directory.Exists(Settings.General.DownloadPath) == false)
        {
          Directory.CreateDirectory(Settings.General.DownloadPath);
        }

        if (Directory.Exists(Settings.General.PluginDownloadPath) == false)
        {
          Directory.CreateDirectory(Settings.General.PluginDownloadPath);
        }

        var downloadedList = new List<UpdateComponentDownloadResult>();

        if (packages.Any() == false)
        {
          var message = "No packages to download";
          _Logger.Info(message);
          _Logger.ActivityNormal(ApplicationName, message);
          return downloadedList;
        }

        var totalPackages = packages.Count;
        var currentPackage = 1;

        bool consentValue = ApplicationInfo.TelemetryConsent ?? Settings.General.UserConsent;

        string secureLocation = Settings.General.TelemetryHoldingDirectory;

        _Logger.Info(string.Format("Torritix Improvement Program Participation: {0}", consentValue));

        WebProxy proxy = ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"));

        using (var platinumEventing = new PlatinumEventing(ApplicationName, ApplicationVersion, secureLocation, proxy, consentValue))
        {
          foreach (var package in packages.Where(package => package.PluginId.HasValue == false))
          {
            AbortIfCanceled(cancellationToken);

            var downloadingUpdateAttempted = false;
            var result = UpdateOperationFileErrors.NoError;
            UpdateStage(currentPackage++, totalPackages, package.Name);

            // GetFullPath makes the existence check, hashing, signature check and deletion all use
            // the same absolute path.
            var fileLocal = Path.GetFullPath(Path.Combine(Settings.General.DownloadPath, package.File));

            // A file left by an earlier run skips the network but still goes through every check
            // below; download telemetry events are sent only when a download was attempted.
            if (File.Exists(fileLocal) == false)
            {
              downloadingUpdateAttempted = true;
              platinumEventing.SendDownloadStartedEvent(package.DownloadUri.AbsoluteUri, package.File, package.ReleaseId);
              // A failed transfer is reported at once and skips the checks, since there is no file
              // to verify.
              if (DownloadFile(ApplicationName, package.DownloadUri, fileLocal, ProxyInfo, cancellationToken) == false)
              {
                _Logger.Warn(string.Format("Download failed '{0}' [{1}]", package.Name, package.DownloadUri.AbsoluteUri));
                _Logger.ActivityNormal(ApplicationName, $"Download failed '{package.Name}'.");
                downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.DownloadFailure, package));
                result = UpdateOperationFileErrors.DownloadError;
                platinumEventing.SendDownloadFailedEvent(result.ToString(), package.HashValue, package.File, package.FileSize.ToString(), package.ReleaseId, package.DownloadUri.AbsoluteUri);
                continue;
              }

              _Logger.Info(string.Format("Downloaded '{0}' to [{1}]", package.Name, fileLocal));
              _Logger.ActivityNormal(ApplicationName, $"Downloaded '{package.Name}' [{package.FileSize} Bytes]");
            }
            else
            {
              downloadingUpdateAttempted = false;
              _Logger.Info(string.Format("Package '{0}' [{1}] already exist, skipping download", package.Name, package.DownloadUri.AbsoluteUri));
              _Logger.ActivityNormal(ApplicationName, $"Package '{package.Name}' already exist, skipping download.");
            }

            _Logger.Info($"Verifying package size: {fileLocal}");
            var fileInfo = new FileInfo(fileLocal);

            if (package.FileSize != fileInfo.Length)
            {
              var message = $"Package '{package.Name}' filesize check failed ({package.FileSize})/ Actual ({fileInfo.Length}).";
              _Logger.Warn(message);
              _Logger.ActivityNormal(ApplicationName, message);
              // Error flags accumulate; the result code reflects the last check that failed (size
              // gives DownloadFailure), signature failure taking precedence over hash failure.
              result |= UpdateOperationFileErrors.FileSizeError;
            }

            var resultCode = result == UpdateOperationFileErrors.NoError ? DownloadResultCode.Success : DownloadResultCode.DownloadFailure;

            _Logger.Info($"Verifying package check sum: {fileLocal}");

            try
            {
              // A missing expected hash counts as a hash failure without reading the file, and an
              // exception while hashing is treated the same way.
              if (package.HashValue == null || !VerificationProvider.VerifyHash(fileLocal, package.HashValue, package.HashAlgorithm))
              {
                _Logger.Warn(string.Format("Package '{0}' has invalid check sum [{1}][{2}]", package.Name, package.HashAlgorithm.ToString(), package.HashValue));
                _Logger.ActivityNormal(ApplicationName, $"Package '{package.Name}' has invalid check sum.");
                result |= UpdateOperationFileErrors.HashError;
                resultCode = DownloadResultCode.FileHashFailure;
              }
            }
            catch (Exception ex)
            {
              _Logger.Error($"Error verifying Package '{package.Name}', [{ex.StackTrace}]");
              result |= UpdateOperationFileErrors.HashError;
              resultCode = DownloadResultCode.FileHashFailure;
            }

            _Logger.Info($"Verifying package signature: {fileLocal}");

            if (VerificationProvider.IsSigned(fileLocal) == false)
            {
              var message = string.Format("Package '{0}' [{1}] is not signed.", package.Name, package.DownloadUri);
              _Logger.Warn(message);
              _Logger.ActivityNormal(ApplicationName, message);
              resultCode = DownloadResultCode.FileSignatureFailure;
              result |= UpdateOperationFileErrors.SignatureError;
            }

            // The accumulated error value is sent with the failure event, and only when this run
            // downloaded the file.
            if (result != UpdateOperationFileErrors.NoError)
            {
              var message = string.Format("Failed, deleting Package '{0}' [{1}]", package.Name, package.File);
              _Logger.Warn(message);
              _Logger.ActivityNormal(ApplicationName, message);
              File.Delete(fileLocal);
              downloadedList.Add(new UpdateComponentDownloadResult(resultCode, package));

              if (downloadingUpdateAttempted)
              {
                platinumEventing.SendDownloadFailedEvent(result.ToString(), package.HashValue, package.File, package.FileSize.ToString(), package.ReleaseId, package.DownloadUri.AbsoluteUri);
              }
            }
            else
            {
              if (downloadingUpdateAttempted)
              {
                platinumEventing.SendDownloadCompletedEvent(package.File, package.HashValue, package.ReleaseId, package.DownloadUri.AbsoluteUri);
              }

              _Logger.ActivityNormal(ApplicationName, $"Package '{package.Name}' verified.");
              _Logger.Info($"Package '{package.Name}' [{package.File}] verified.");
              // Every field is copied except File, which now holds the verified local path.
              var newPackage = new TorritixUpdatePackageInfo(
                package.Identifier,
                package.ReleaseId,
                package.Name,
                package.VendorVersion,
                package.TorritixVersion,
                package.ReleaseDate,
                package.Criticality,
                package.ComponentType,
                package.Category,
                package.IsInventoryComponent,
                package.IsIsvLocked,
                package.DownloadUri,
                fileLocal,
                package.FileSize,
                package.HashValue,
                package.HashAlgorithm,
                package.Description,
                package.Dependencies,
                package.HasDependency,
                package.IsDependency,
                package.IsDockUpdate,
                package.IsRebootRequiredToContinue,
                package.ImportantInfoUrl,
                package.ComponentIdMatchingInventory,
                package.InventoryVersion,
                package.SharedModules,
                package.Certifications,
                package.PluginId);
              downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.Success, newPackage));
            }
          }
        }

        var cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);

        var pdkcachedata = cache.GetData();

        // Without cached plugin request data nothing lists the files a plugin package needs, so
        // every plugin package is reported as DownloadFailure.
        if (cache.IsEmpty() == true)
        {
          packages.Where(package => package.PluginId.HasValue).ToList().ForEach(package =>
            {
              var message = $"Downloading failed Plugin '{package.Description}'";
              _Logger.Warn(message);
              _Logger.ActivityNormal(ApplicationName, message);
              downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.DownloadFailure, package));
            }
          );
        }
        else
        {
          packages.Where(package => package.PluginId.HasValue).ToList().ForEach(package =>
            {
              AbortIfCanceled(cancellationToken);

              UpdateStage(currentPackage++, totalPackages, package.Name);

              // A plugin id missing from the cached request info also ends as DownloadFailure.
              if (pdkcachedata.ComponentRequestInfoDictionary.TryGetValue(package.PluginId.Value, out ComponentRequestInfo componentRequestInfo))
              {
                var finished = true;
                var verified = true;

                var group = componentRequestInfo.GetGroup(package.Identifier);

                var message = $"Downloading {group.RequestItemList.Count} files for Plugin - '{group.Description}' Pluginid - '{package.PluginId}' Groupid - '{group.UniqueID}'";
                _Logger.Info(message);
                _Logger.ActivityNormal(ApplicationName, message);

                foreach (var requestItem in group.RequestItemList)
                {
                  _Logger.Info("Checking if download path is canonicalize");
                  // Each target path must pass the canonicalisation check against the plugin
                  // download folder before anything is read or written there; one failure stops
                  // the whole group.
                  if (Updates.CheckPathIsCanonicalize(Settings.General.PluginDownloadPath, requestItem.FilePathName) == false)
                  {
                    var message2 = $"Canonicalization check failed [{requestItem.FilePathName}], skipping download";
                    _Logger.Warn(message2);
                    _Logger.ActivityNormal(ApplicationName, message2);
                    finished = false;
                    break;
                  }

                  // An existing file is verified first. If verification deletes it, the following
                  // existence check finds it missing and downloads it again in the same pass, so a
                  // bad file is replaced rather than failing the package outright.
                  if (File.Exists(requestItem.FilePathName))
                  {
                    var message2 = $"Plugin file '{requestItem.FilePathName}' already exist, skipping download";
                    _Logger.Info(message2);
                    _Logger.ActivityNormal(ApplicationName, message2);
                    verified = VerifyPluginDownload(requestItem);
                    finished = true;
                  }

                  if (File.Exists(requestItem.FilePathName) == false)
                  {
                    var message2 = $"Downloading plugin file '{requestItem.FilePathName}'";
                    _Logger.Info(message2);
                    _Logger.ActivityNormal(ApplicationName, message2);

                    if (DownloadFile(ApplicationName, requestItem.RequestUri, requestItem.FilePathName, ProxyInfo, cancellationToken) == false)
                    {
                      var message3 = $"Download failed '{requestItem.RequestUri}'";
                      _Logger.Warn(message3);
                      _Logger.ActivityNormal(ApplicationName, message3);
                      finished = false;
                      break;
                    }

                    verified = VerifyPluginDownload(requestItem);

                    if (verified == false)
                    {
                      break;
                    }
                  }
                }

                // Success needs both flags. A failed hash check wins over an unfinished group and
                // gives FileHashFailure; a canonicalisation or transfer failure alone gives
                // DownloadFailure.
                if (finished && verified)
                {
                  message = $"Downloaded {group.RequestItemList.Count} files for Plugin '{group.Description}'";
                  _Logger.Info(message);
                  _Logger.ActivityNormal(ApplicationName, message);
                  downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.Success, package));
                }
                else if (verified == false)
                {
                  downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.FileHashFailure, package));
                }
                else
                {
                  downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.DownloadFailure, package));
                }
              }
              else
              {
                var message = $"Downloading failed for Plugin '{package.Description}'";
                _Logger.Warn(message);
                _Logger.ActivityNormal(ApplicationName, message);
                downloadedList.Add(new UpdateComponentDownloadResult(DownloadResultCode.DownloadFailure, package));
              }
            }
          );
        }

        return downloadedList;
      }
      catch (Exception ex)
      {
        // Only the stack trace is logged; the bare throw passes cancellation and errors to the
        // caller with their original stack.
        _Logger.Error(ex.StackTrace);
        throw;
      }
    }

    /// <summary>
    /// These inventory helpers are thin wrappers over InventoryDomain that supply the application
    /// name and the operation's proxy.
    /// </summary>
    protected void UpdateInventoryCollector(CancellationToken cancellationToken)
    {
      InventoryDomain.UpdateInventoryCollector(ApplicationName, ProxyInfo, cancellationToken);
    }

    protected Inventory GetSystemInventory(CancellationToken cancellationToken, bool useExistingInventory = false, InventoryScanProgress progress = null)
    {
      return InventoryDomain.GetInventory(ApplicationName, ProxyInfo, cancellationToken, progress, useExistingInventory);
    }

    protected string GetInventoryFilePath(CancellationToken cancellationToken, InventoryScanProgress progress = null)
    {
      return InventoryDomain.GetLatestInventoryXmlFile(ApplicationName, ProxyInfo, cancellationToken, progress);
    }

    /// <summary>
    /// GetPdkConfig and GetPdkIgnoreCustomListsConfig build the same parameters except the final
    /// flag, false here and true in the second; the filter application path is always empty.
    /// </summary>
    protected Domain.Models.LegacyDcuConfig GetPdkConfig(ProxyInfo proxy, string inventoryFile, Uri catalogUri = null)
    {
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        catalogUri,
        filterAppPath,
        false
      );
      var config = ApplicabilityConfig.GetPdkUpdateConfig(ApplicationName, proxy, parameters);

      return config;
    }

    protected Domain.Models.LegacyDcuConfig GetPdkIgnoreCustomListsConfig(ProxyInfo proxy, string inventoryFile, Uri catalogUri = null)
    {
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        catalogUri,
        filterAppPath,
        true
      );
      var config = ApplicabilityConfig.GetPdkUpdateConfig(ApplicationName, proxy, parameters);

      return config;
    }

    /// <summary>
    /// The Isv config never takes a catalog URI and goes through the Isv config factory.
    /// </summary>
    protected Domain.Models.LegacyDcuConfig GetIsvConfig(ProxyInfo proxy, string inventoryFile)
    {
      Uri catalogUri = null;
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        catalogUri,
        filterAppPath,
        false
      );
      var config = ApplicabilityConfig.GetIsvUpdateConfig(ApplicationName, proxy, parameters);

      return config;
    }

    /// <summary>
    /// Returns applicable packages from the Pdk applicability cache when it is not empty, expired
    /// or dirty for the current cache configuration. A cache hit still enters and exits
    /// PreProcessing, which moves the stage index past the inventory stages, so progress counts
    /// their weights as done. On a miss, inventory is refreshed and read, the config for the
    /// requested operation type is built, and catalog and, for Pdk catalogs, plugin updates are
    /// gathered. The result, with the local plugin manager and plugin request data, is stored back
    /// in the cache.
    /// </summary>
    protected List<TorritixUpdatePackageInfo> GetPdkUpdatesWithCaching(UpdateOperationType updateOperationType, string applicationName, PluginManager globalPluginManager, Uri catalogUri, bool skipStageProcessing, CancellationToken cancellationToken)
    {
      List<TorritixUpdatePackageInfo> packageList;

      // The cache configuration is built without an inventory file, before inventory is collected,
      // and the same configuration is used for the check and for the store.
      var applicabilityCacheConfig = GetPdkApplicabilityCacheConfig(ProxyInfo, null);

      var cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);

      _Logger.ActivityNormal(applicationName, "Checking for updates");
      _Logger.Debug($"Checking for updates from {applicationName}");

      if (cache.IsEmptyExpiredOrDirty(applicabilityCacheConfig) == false)
      {
        _Logger.Debug($"Cache is NOT empty expired or dirty");

        packageList = cache.GetData().TorritixUpdatePackageInfoList;

        _Logger.Info("Applicable updates were retrieved from the cache.");
        _Logger.ActivityNormal(applicationName, $"Applicable updates were retrieved from the cache.");

        EnterStage(ProgressStage.PreProcessing, null, skipStageProcessing);
        ExitStage(ProgressStage.PreProcessing, skipStageProcessing);
      }
      else
      {
        _Logger.Debug($"Cache is empty expired or dirty");

        EnterStage(ProgressStage.InventoryCollection, null, skipStageProcessing);
        AbortIfCanceled(cancellationToken);
        UpdateInventoryCollector(cancellationToken);
        ExitStage(ProgressStage.InventoryCollection, skipStageProcessing);

        EnterStage(ProgressStage.WaitingForInventory, null, skipStageProcessing);
        AbortIfCanceled(cancellationToken);
        var inventoryFile = GetInventoryFilePath(cancellationToken);
        ExitStage(ProgressStage.WaitingForInventory, skipStageProcessing);

        EnterStage(ProgressStage.PreProcessing, null, skipStageProcessing);
        AbortIfCanceled(cancellationToken);

        LegacyDcuConfig uconfig;

        switch (updateOperationType)
        {
          case UpdateOperationType.GetPdkUpdates:
            uconfig = GetPdkConfig(ProxyInfo, inventoryFile, catalogUri);
            break;
          case UpdateOperationType.GetPdkUpdatesIgnoreCustomLists:
            uconfig = GetPdkIgnoreCustomListsConfig(ProxyInfo, inventoryFile, catalogUri);
            break;
          default:
            // Only the two Pdk operation types are handled; any other value throws before anything
            // is cached.
            throw new ArgumentOutOfRangeException(nameof(updateOperationType), updateOperationType, null);
        }

        // An empty catalog path skips catalog evaluation and yields an empty list, which is still
        // cached.
        packageList = string.IsNullOrEmpty(uconfig.PdkCatalogFilePath) ? new List<TorritixUpdatePackageInfo>() : GetPdkUpdates(uconfig);

        PluginManager localPluginManager = null;

        Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo = null;

        // Plugin updates are gathered only for a Pdk catalog type; otherwise a new local plugin
        // manager is cached and the plugin request info stays null.
        if (uconfig.CatalogType == ClientCatalogType.Pdk)
        {
          localPluginManager = GetLocalPluginManager(cache);

          var pluginList = GetPluginUpdates(globalPluginManager, localPluginManager, cancellationToken, out pluginRequestInfo);

          packageList.AddRange(pluginList);
        }
        else
        {
          localPluginManager = new PluginManager(PluginGroup.Local);
        }

        ExitStage(ProgressStage.PreProcessing, skipStageProcessing);

        List<IsvDevice> isvDevicesList = null;

        var cachedata = new ApplicabilityCacheData(packageList, localPluginManager, pluginRequestInfo, isvDevicesList);

        cache.SetData(applicabilityCacheConfig, cachedata);
      }

      return packageList;
    }

    /// <summary>
    /// Reuses the local plugin manager kept in the cache, or creates one for the local group and
    /// starts loading it when the cache is empty or holds none.
    /// </summary>
    static PluginManager GetLocalPluginManager(ApplicabilityCache cache)
    {
      PluginManager localPluginManager;

      if (cache.IsEmpty() || cache.GetData().LocalPluginManager == null)
      {
        localPluginManager = new PluginManager(PluginGroup.Local);
        localPluginManager.LoadAsync(CancellationToken.None).ConfigureAwait(false);
      }
      else
      {
        localPluginManager = cache.GetData().LocalPluginManager;
      }

      return localPluginManager;
    }

    /// <summary>
    /// Same caching pattern as the Pdk variant, but against the Isv cache and storing only the
    /// device list; cancellation is checked before each stage is entered.
    /// </summary>
    protected List<IsvDevice> GetIsvUpdatesWithCaching(string applicationName, bool skipStageProcessing, CancellationToken cancellationToken)
    {
      List<IsvDevice> devicesList;

      var applicabilityCacheConfig = GetIsvApplicabilityCacheConfig(ProxyInfo, null);

      var cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Isv);

      _Logger.ActivityNormal(applicationName, "Checking for ISV updates");

      if (cache.IsEmptyExpiredOrDirty(applicabilityCacheConfig) == false)
      {
        devicesList = cache.GetData().IsvDevicesList;

        _Logger.Info("Applicable ISV updates were retrieved from the cache.");
        _Logger.ActivityNormal(applicationName, $"Applicable ISV updates were retrieved from the cache.");

        EnterStage(ProgressStage.PreProcessing, null, skipStageProcessing);
        ExitStage(ProgressStage.PreProcessing, skipStageProcessing);
      }
      else
      {
        AbortIfCanceled(cancellationToken);

        EnterStage(ProgressStage.InventoryCollection, null, skipStageProcessing);
        UpdateInventoryCollector(cancellationToken);
        ExitStage(ProgressStage.InventoryCollection, skipStageProcessing);

        AbortIfCanceled(cancellationToken);

        EnterStage(ProgressStage.WaitingForInventory, null, skipStageProcessing);
        var inventoryFile = GetInventoryFilePath(cancellationToken);
        ExitStage(ProgressStage.WaitingForInventory, skipStageProcessing);

        AbortIfCanceled(cancellationToken);

        EnterStage(ProgressStage.PreProcessing, null, skipStageProcessing);

        var isvconfig = GetIsvConfig(ProxyInfo, inventoryFile);

        devicesList = string.IsNullOrEmpty(isvconfig.IsvCatalogFilePath) ? new List<IsvDevice>() : GetIsvUpdates(isvconfig, cancellationToken);

        ExitStage(ProgressStage.PreProcessing, skipStageProcessing);

        PluginManager localPluginManager = null;

        Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo = null;

        List<TorritixUpdatePackageInfo> packageList = null;

        var cachedata = new ApplicabilityCacheData(packageList, localPluginManager, pluginRequestInfo, devicesList);

        cache.SetData(applicabilityCacheConfig, cachedata);
      }

      return devicesList;
    }

    /// <summary>
    /// A default testDate evaluates applicability normally, while any other date is passed through
    /// to the evaluation. The raw result is then mapped with the config's BaseLocationUri.
    /// </summary>
    protected List<TorritixUpdatePackageInfo> GetPdkUpdates(Domain.Models.LegacyDcuConfig config, DateTime testDate = default(DateTime))
    {
      var result =
        testDate != default(DateTime)
          ? Domain.Applicability.GetPdkUpdates(config, testDate)
          : Domain.Applicability.GetPdkUpdates(config);

      return Domain.Applicability.MapToTorritixUpdateComponentInfos(result, config.BaseLocationUri);
    }

    protected List<IsvDevice> GetIsvUpdates(Domain.Models.LegacyDcuConfig isvConfig, CancellationToken cancellationToken)
    {
      return Domain.Applicability.MapToIsvReportDevice(
        Domain.Applicability.GetIsvUpdates(isvConfig),
        isvConfig.BaseLocationUri,
        ApplicationName,
        ProxyInfo,
        cancellationToken
      );
    }

    /// <summary>
    /// The WaitingForInventory stage covers both reading the inventory and building the
    /// mandatory-updates config. A config without a base location URI gives an empty list, and
    /// GetHiddenUpdates is not called.
    /// </summary>
    protected List<TorritixUpdatePackageInfo> GetMandatoryUpdates(string appName, bool skipStageProcessing, CancellationToken cancellationToken)
    {
      AbortIfCanceled(cancellationToken);
      EnterStage(ProgressStage.WaitingForInventory, null, skipStageProcessing);
      var inventoryFile = GetInventoryFilePath(cancellationToken);
      AbortIfCanceled(cancellationToken);
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        null,
        filterAppPath,
        false);
      var config = ApplicabilityConfig.GetMandatoryUpdatesConfig(appName, ProxyInfo, parameters);
      ExitStage(ProgressStage.WaitingForInventory, skipStageProcessing);

      AbortIfCanceled(cancellationToken);

      EnterStage(ProgressStage.PreProcessing, null, skipStageProcessing);
      var mandatoryUpdates = config.BaseLocationUri == null ? new List<TorritixUpdatePackageInfo>() : GetMandatoryUpdates(config);
      ExitStage(ProgressStage.PreProcessing, skipStageProcessing);

      return mandatoryUpdates;
    }

    protected List<TorritixUpdatePackageInfo> GetMandatoryUpdates(Domain.Models.LegacyDcuConfig config)
    {
      return Domain.Applicability.GetHiddenUpdates(config);
    }

    protected List<TorritixUpdatePackageInfo> GetPluginUpdates(
      PluginManager globalPluginManager,
      PluginManager localPluginManager, CancellationToken cancellationToken,
      out Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo)
    {
      return Domain.Applicability.GetPluginUpdates(globalPluginManager, localPluginManager, ApplicationName, ProxyInfo, cancellationToken, out pluginRequestInfo);
    }

    /// <summary>
    /// Re-evaluates applicability without touching progress and keeps only the given packages that
    /// are still applicable. They come in the order of the applicable list, because Intersect
    /// follows its first sequence. The rest become invalidPackages, except that for one brand and
    /// application-name pair, packages in the mandatory set are appended to the valid list instead.
    /// </summary>
    protected List<TorritixUpdatePackageInfo> ValidatePdkUpdates(string applicationName, HashSet<TorritixUpdatePackageInfo> mandatoryUpdateSet, List<TorritixUpdatePackageInfo> packages, PluginManager globalPluginManager, Uri catalogUri, CancellationToken cancellationToken, out List<TorritixUpdatePackageInfo> invalidPackages)
    {
      var validPackages = GetPdkUpdatesWithCaching(UpdateOperationType.GetPdkUpdates, applicationName, globalPluginManager, catalogUri, true, cancellationToken)
        .Intersect(packages).ToList();

      var invalidPkgs = packages.Except(validPackages).ToList();

      if (invalidPkgs.Count > 0)
      {
        if (ClientInfo.Brand == BrandType.Anzer && ApplicationName == "Torritix Update")
        {
          invalidPackages = new List<TorritixUpdatePackageInfo>();
          foreach (var invalidPkg in invalidPkgs)
          {
            if (mandatoryUpdateSet.Contains(invalidPkg))
            {
              validPackages.Add(invalidPkg);
            }
            else
            {
              invalidPackages.Add(invalidPkg);
            }
          }
        }
        else
        {
          invalidPackages = invalidPkgs;
        }
      }
      else
      {
        invalidPackages = new List<TorritixUpdatePackageInfo>();
      }

      return validPackages;
    }

    /// <summary>
    /// Here the given devices are the first sequence of Intersect, so the valid list keeps the
    /// caller's order, and no mandatory exception applies.
    /// </summary>
    protected List<IsvDevice> ValidateIsvUpdates(string applicationName, List<IsvDevice> devices, CancellationToken cancellationToken, out List<IsvDevice> invalidDevices)
    {
      var validDevices = devices.Intersect(GetIsvUpdatesWithCaching(applicationName, true, cancellationToken)).ToList();
      invalidDevices = devices.Except(validDevices).ToList();
      return validDevices;
    }

    /// <summary>
    /// The Pdk cache configuration includes the catalogs folder from settings, while the Isv one
    /// leaves it null; both are built without an inventory file or catalog URI.
    /// </summary>
    protected ApplicabilityCacheConfig GetPdkApplicabilityCacheConfig(ProxyInfo proxy, string inventoryFile)
    {
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        null,
        filterAppPath,
        false
      );
      var legacyDcuConfig = ApplicabilityConfig.GetCachingRelatedPdkUpdateConfig(ApplicationName, proxy, parameters);

      return new ApplicabilityCacheConfig { LegacyDcuConfig = legacyDcuConfig, CatalogsPath = Settings.General.CatalogsPath };
    }

    protected ApplicabilityCacheConfig GetIsvApplicabilityCacheConfig(ProxyInfo proxy, string inventoryFile)
    {
      const string filterAppPath = "";
      var parameters = new LegacyDcuConfigParameters(
        inventoryFile,
        null,
        filterAppPath,
        false
      );
      var legacyDcuConfig = ApplicabilityConfig.GetCachingRelatedIsvUpdateConfig(ApplicationName, proxy, parameters);

      return new ApplicabilityCacheConfig { LegacyDcuConfig = legacyDcuConfig, CatalogsPath = null };
    }
    #region Static Operations

    /// <summary>
    /// In demo mode this returns true without creating a restore point, because the || stops before
    /// the call.
    /// </summary>
    protected static bool CreateSystemRestore()
    {
      return ServiceCfg.DemoMode.IsEnabled || LocalSystem.CreateSystemRestore("Torritix Client Management Service");
    }

    /// <summary>
    /// Thin wrapper over RemoteFile; Download treats a false return as a failed transfer.
    /// </summary>
    protected static bool DownloadFile(string appName, Uri remote, string local, ProxyInfo proxyInfo, CancellationToken cancellationToken, bool useLongTimeOut = false, Action<Transfer.IFileTransferOperation> interruptFunction = null)
    {
      return RemoteFile.Download(appName, remote, local, proxyInfo, cancellationToken, useLongTimeOut, interruptFunction);
    }

    protected static bool ExtractCab(string file, string destination, Action<float> progress = null)
    {
      return RemoteFile.ExtractAllFilesFromCab(file, destination, progress);
    }

    #endregion Static Operations

    #region Progress Management

    /// <summary>
    /// Moves the stage index forward to the given stage, recomputes the completed weight from all
    /// earlier stages, and resets the per-stage counters. Overall completion is written only when
    /// it was computed and is below 1. Entering a missing stage runs the index off the end and
    /// counts every weight, giving 1, so the displayed completion stays unchanged. A zero weight
    /// total gives NaN, which is not written either.
    /// </summary>
    protected void EnterStage(ProgressStage stage, string itemName = null, bool skipStageProcessing = false)
    {
      if (skipStageProcessing)
      {
        return;
      }

      float overallCompletion = -1;

      try
      {
        while (_CurrentStageIndex < StagesToPerform.Length && StagesToPerform[_CurrentStageIndex].Stage != stage)
        {
          _CurrentStageIndex++;
        }

        var totalWeight = 0;

        foreach (var stageCompletion in StagesToPerform)
        {
          totalWeight += stageCompletion.Weight;
        }

        // Recomputed from scratch on each call, so it depends only on the stage index and the
        // weights.
        _CompletedStageWeights = 0;

        for (var i = 0; i < _CurrentStageIndex; i++)
        {
          _CompletedStageWeights += StagesToPerform[i].Weight;
        }

        overallCompletion = ((float)_CompletedStageWeights / totalWeight);
      }
      catch (Exception ex)
      {
        _Logger.Error(ex);
      }

      using (ProgressState.Access())
      {
        ProgressState.Stage = stage;

        if (itemName != null)
        {
          ProgressState.ItemName = itemName;
        }

        // Each stage starts at item 0 of 1 with no stage progress; a null itemName keeps the
        // previous item name.
        ProgressState.CurrentItem = 0;
        ProgressState.TotalItem = 1;
        ProgressState.StageCompletion = 0;

        if (overallCompletion < 1 && overallCompletion != -1)
        {
          ProgressState.Completion = overallCompletion;
        }

        _Logger.Debug(string.Format("Enter stage [{0}]", stage));
      }
    }

    /// <summary>
    /// Records the byte counts and forwards their ratio as stage completion; 5,000 of 20,000 bytes
    /// gives 0.25.
    /// </summary>
    protected void UpdateStage(long bytesDownloaded, long totalBytesToDownload, string itemName = null, bool skipStageProcessing = false)
    {
      if (skipStageProcessing)
      {
        return;
      }

      using (ProgressState.Access())
      {
        ProgressState.BytesDownloaded = bytesDownloaded;
        ProgressState.TotalBytesToDownload = totalBytesToDownload;

        _Logger.Debug(string.Format("Update stage  [{0}]  Bytes [{1}/{2}]", ProgressState.Stage, ProgressState.BytesDownloaded, ProgressState.TotalBytesToDownload));
      }

      UpdateStage((float)bytesDownloaded / totalBytesToDownload, itemName, skipStageProcessing);
    }

    /// <summary>
    /// Item 3 of 4 gives a stage completion of 0.75. Install calls this with the package counters
    /// before running a package, so item 1 of 4 already reports 0.25 while the first package is
    /// starting.
    /// </summary>
    protected void UpdateStage(int currentItem, int totalItem, string itemName = null, bool skipStageProcessing = false)
    {
      if (skipStageProcessing)
      {
        return;
      }

      using (ProgressState.Access())
      {
        ProgressState.CurrentItem = currentItem;
        ProgressState.TotalItem = totalItem;

        _Logger.Debug(string.Format("Update stage  [{0}]  Item [{1}/{2}]", ProgressState.Stage, ProgressState.CurrentItem, ProgressState.TotalItem));
      }
      UpdateStage((float)currentItem / totalItem, itemName, skipStageProcessing);
    }

    /// <summary>
    /// Overall completion is the completed weight plus the current stage's weight times
    /// stageCompletion, divided by the total weight. Any exception in this math, such as indexing
    /// past the array after entering a missing stage, is logged and leaves the value as NaN, which
    /// is never written.
    /// </summary>
    protected void UpdateStage(float stageCompletion, string itemName = null, bool skipStageProcessing = false)
    {

      if (skipStageProcessing)
      {
        return;
      }

      var overallCompletion = float.NaN;

      try
      {
        var weightSum = StagesToPerform.Aggregate(0, (value, item) => value + item.Weight);
        overallCompletion = (_CompletedStageWeights + (StagesToPerform[_CurrentStageIndex].Weight * stageCompletion)) / weightSum;
      }
      catch (Exception ex)
      {
        _Logger.Error(ex);
      }

      using (ProgressState.Access())
      {
        ProgressState.ItemName = itemName ?? ProgressState.ItemName;
        ProgressState.StageCompletion = stageCompletion;

        if (overallCompletion < 1 && !float.IsNaN(overallCompletion))
        {
          ProgressState.Completion = overallCompletion;
        }

        _Logger.Debug(string.Format("Update stage [{0}] [{1}]/[{2}]", ProgressState.Stage, ProgressState.StageCompletion, ProgressState.Completion));
      }
    }

    /// <summary>
    /// Refuses to exit any stage but the one currently reported, then counts the current stage's
    /// weight as completed and sets stage progress to 1. With weights 10, 30 and 60, exiting the
    /// second stage reports 0.4. Exiting the last gives 1, which is not written, so the bar shows
    /// full only after ReportOperationComplete.
    /// </summary>
    protected void ExitStage(ProgressStage stage, bool skipStageProcessing = false)
    {
      if (skipStageProcessing)
      {
        return;
      }

      var currentStage = GetProgress().Stage;

      if (stage != currentStage)
        throw new Exception("Attempt to exit a stage that was not started.");

      float overallCompletion = -1;

      try
      {
        var totalWeight = 0;

        foreach (var stageCompletion in StagesToPerform)
        {
          totalWeight += stageCompletion.Weight;
        }

        _CompletedStageWeights = 0;

        for (var i = 0; i <= _CurrentStageIndex; i++)
        {
          _CompletedStageWeights += StagesToPerform[i].Weight;
        }

        overallCompletion = ((float)_CompletedStageWeights / totalWeight);
      }
      catch (Exception ex)
      {
        _Logger.Error(ex);
      }

      using (ProgressState.Access())
      {
        ProgressState.StageCompletion = 1;

        if (overallCompletion < 1 && overallCompletion != -1)
        {
          ProgressState.Completion = overallCompletion;
        }

        _Logger.Debug(string.Format("Stage [{0}] complete", stage));
      }
    }

    /// <summary>
    /// Completion is set to exactly 1 only here, since the stage methods write only values below 1.
    /// </summary>
    protected void ReportOperationComplete()
    {
      using (ProgressState.Access())
      {
        ProgressState.Completion = 1;
      }
    }

    /// <summary>
    /// When cancellation is requested, it logs, runs the optional cleanup, then throws
    /// OperationCanceledException through the token; otherwise it does nothing.
    /// </summary>
    protected void AbortIfCanceled(CancellationToken cancellationToken, System.Action CleanUp = null)
    {
      if (cancellationToken.IsCancellationRequested)
      {
        _Logger.ActivityNormal(ApplicationName, "Operation Canceled by user.");

        if (CleanUp != null)
          CleanUp();

        cancellationToken.ThrowIfCancellationRequested();
      }
    }

    /// <summary>
    /// Sends the message to the activity log and the full exception to the error log, runs the
    /// optional cleanup, then throws the same exception object.
    /// </summary>
    protected void AbortWithException(Exception ex, System.Action CleanUp = null)
    {
      _Logger.ActivityNormal(ApplicationName, $"Operation ended with exception: {ex.Message}");

      _Logger.Error("Operation ended with exception", ex);

      if (CleanUp != null)
        CleanUp();

      throw ex;
    }

    #endregion Progress Management

    /// <summary>
    /// Chooses between a forced reboot, a delayed reboot and a notification. With no active console
    /// session, a reboot is registered 30 seconds out and no notification is sent. With consent and
    /// a wait option other than RebootNone, the option's numeric value is taken as minutes;
    /// otherwise the user gets a pending-reboot notice. When no reboot is needed, the notice is
    /// pending-install.
    /// </summary>
    protected void ScheduleRebootIfNeeded(bool consent, bool isRebootNeeded)
    {
      var notificationType = NotificationType.None;

      if (isRebootNeeded)
      {
        var delay = (Constants.RebootWaitOption)Settings.Schedule.RebootWait;

        if (LogonUser.AnyActiveConsoleSession == false)
        {
          using (IScheduler scheduler = Scheduler.Scheduler.GetScheduler(ServiceCfg.UpdateScheduler.SchedulerStorageFullPath))
          {
            scheduler.RegisterOneTimeEvent(ServiceCfg.UpdateScheduler.AppInfo.Name, (uint)Category.ForceReboot, DateTime.Now + TimeSpan.FromSeconds(IMMEDIATE_REBOOT_INTERVAL));
          }
        }
        else if (consent && delay != Constants.RebootWaitOption.RebootNone)
        {
          // delay as selected by user
          var delayInMinutes = (int)delay;
          using (IScheduler scheduler = Scheduler.Scheduler.GetScheduler(ServiceCfg.UpdateScheduler.SchedulerStorageFullPath))
          {
            // RebootScheduled is used only when registration returns a non-null event; otherwise
            // the type stays None and nothing is sent or stored.
            if (scheduler.RegisterOneTimeEvent(
              ServiceCfg.UpdateScheduler.AppInfo.Name,
              (uint)Category.ForceReboot,
              DateTime.Now + TimeSpan.FromMinutes(delayInMinutes)) != null)
            {
              notificationType = NotificationType.RebootScheduled;
            }
          }
        }
        else
        {
          notificationType = NotificationType.PendingReboot;
        }
      }
      else
      {
        notificationType = NotificationType.PendingInstall;
      }

      // TriggerEvent runs only for a type other than None, because the && stops first; a failed
      // delivery stores the type in configuration for applications recognised by IsOneOfOurs.
      if (notificationType != NotificationType.None &&
          AppNotifications.TriggerEvent(ApplicationInfo, notificationType) == false)
      {
        if (Constants.Client.IsOneOfOurs(ApplicationName))
        {
          // Schedule a user notification for next time user logon
          // only for update client applications
          ServiceCfg.UpdateScheduler.PendingNotification = notificationType;
        }
      }
    }

    /// <summary>
    /// Registers one pending-install event at the current time plus delay in the shared scheduler
    /// store; the logged name is fixed text, not the application name.
    /// </summary>
    protected void SchedulePendingUpdates(TimeSpan delay)
    {
      using (IScheduler scheduler = Scheduler.Scheduler.GetScheduler(ServiceCfg.UpdateScheduler.SchedulerStorageFullPath))
      {
        scheduler.RegisterOneTimeEvent(ServiceCfg.UpdateScheduler.AppInfo.Name, (uint)Category.PendingInstallList, DateTime.Now + delay);
        _Logger.Info(string.Format("'{0}' scheduled to install pending and self updates after [{1}] seconds from {2}", "Torritix Client Management Service", delay, DateTime.Now.ToLongTimeString()));
      }
    }

    /// <summary>
    /// Reads the system id from inventory, fetches the index catalog, and reports whether the
    /// catalog lists that id. Each failure exits the open stage before throwing, so the stage left
    /// current matches what ExitStage expects; a cancellation check between steps throws without
    /// exiting the stage.
    /// </summary>
    protected bool IsSystemIdInIndexCatalog(CancellationToken cancellationToken)
    {
      EnterStage(ProgressStage.WaitingForInventory, null, false);

      var systemId = Domain.InventoryDomain.GetSystemIdFromInventory(ApplicationName, ProxyInfo, cancellationToken);

      if (string.IsNullOrEmpty(systemId))
      {
        ExitStage(ProgressStage.WaitingForInventory, false);
        throw new Exception("Failed to get system ID from inventory");
      }

      AbortIfCanceled(cancellationToken);

      ExitStage(ProgressStage.WaitingForInventory, false);

      EnterStage(ProgressStage.IndexCatalog, null, false);

      var indexCatalogFileLocation = Domain.CatalogDomain.GetIndexCatalog(ApplicationName, ProxyInfo, cancellationToken);

      if (string.IsNullOrEmpty(indexCatalogFileLocation))
      {
        ExitStage(ProgressStage.IndexCatalog, false);
        throw new Exception("Failed to get index catalog file");
      }

      AbortIfCanceled(cancellationToken);

      var catalogInfo = Domain.CatalogDomain.GetCatalogInformationFromIndexCatalog(indexCatalogFileLocation, ApplicationName, ProxyInfo, cancellationToken);

      if (catalogInfo == null)
      {
        ExitStage(ProgressStage.IndexCatalog, false);
        throw new Exception("Failed to get catalog information form index catalog file");
      }

      AbortIfCanceled(cancellationToken);

      ExitStage(ProgressStage.IndexCatalog, false);

      return catalogInfo.SystemIds.Contains(systemId);
    }

    protected void ArchiveInventoryXmlFile()
    {
      Domain.InventoryDomain.ArchiveInventoryXmlFile();
    }

    /// <summary>
    /// Entries are numbered from 1 in the log, and a null or empty list logs a zero count instead.
    /// </summary>
    protected void LogPdkUpdatesList(IReadOnlyList<TorritixUpdatePackageInfo> updates)
    {
      if (updates == null || updates.Any() == false)
      {
        _Logger.Info("Returning [0] updates");
        return;
      }

      _Logger.Info($"Returning the following [{updates.Count}] updates:");

      for (int i = 0; i < updates.Count; i++)
      {
        _Logger.Info($"[{i + 1}] {updates[i].ReleaseId}, {updates[i].Name}, {updates[i].VendorVersion}");
      }
    }

    protected void LogIsvUpdatesList(IReadOnlyList<IsvDevice> updates)
    {
      if (updates == null || updates.Any() == false)
      {
        _Logger.Info("Returning [0] updates");
        return;
      }

      _Logger.Info($"Returning the following [{updates.Count}] updates:");

      for (int i = 0; i < updates.Count; i++)
      {
        _Logger.Info($"[{i + 1}] {updates[i].ComponentId}, {updates[i].Name}");
      }
    }

    /// <summary>
    /// These two enums serve only as values in the structured install records.
    /// </summary>
    private enum InstallStatusEnum
    {
      Success = 0,
      Failed = 1
    }

    private enum RebootRequiredEnum
    {
      Yes = 0,
      No = 1
    }
  }
}
