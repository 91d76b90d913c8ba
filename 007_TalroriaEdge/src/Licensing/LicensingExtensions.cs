/*
 * Registers which IEntitlements the host uses, picking one of three paths when services are added.
 * If a licence file exists, a LicenseAgent loads it. If there is no file, an evaluation trial is
 * used, unless the development fallback applies or evaluation is set to "off". That leaves
 * DevEntitlements or LockedEntitlements. The file check runs once, at registration, so adding the
 * file later needs a restart.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

public static class LicensingExtensions
{
    public static IServiceCollection AddTalroriaLicensing(this IServiceCollection services, IConfiguration configuration, IHostEnvironment environment)
    {
        // The configured path wins, even an empty one. A blank value skips the default and goes to
        // the no-licence branch.
        var licensePath = configuration["Talroria:License:Path"] ?? LicenseActivationPaths.DefaultLicensePath;
        if (!string.IsNullOrWhiteSpace(licensePath) && File.Exists(licensePath))
        {
            // The counter holds the current seat counts for the licence agent.
            services.AddSingleton<InMemorySeatCounter>();
            // Both registrations resolve to one InMemorySeatCounter instance, so the agent and any
            // other ISeatCounter consumer share the same counts.
            services.AddSingleton<ISeatCounter>(sp => sp.GetRequiredService<InMemorySeatCounter>());
            services.AddSingleton(sp =>
            {
                var loggerFactory = sp.GetService<ILoggerFactory>();
                var anchor = new ClockAnchor(configuration["Talroria:License:AnchorPath"], loggerFactory?.CreateLogger(typeof(ClockAnchor).FullName!));
                var agent = new LicenseAgent(sp.GetRequiredService<ISeatCounter>(), anchor, loggerFactory?.CreateLogger<LicenseAgent>());
                // The licence is loaded inside the factory, on the first resolution of
                // LicenseAgent, not during registration.
                agent.Load(licensePath, LicenseTrust.BootKey(configuration));
                // RememberLicence is called only for licences that did not load as read-only.
                if (agent.State != LicenseState.ReadOnly)
                    EvaluationWitnesses.RememberLicence(licensePath, anchor, loggerFactory?.CreateLogger(typeof(EvaluationTrial).FullName!));
                return agent;
            });
            // IEntitlements forwards to the LicenseAgent singleton, so LicenseReadOnlyGate's cast
            // to LicenseAgent can read its Reason.
            services.AddSingleton<IEntitlements>(sp => sp.GetRequiredService<LicenseAgent>());
        }
        else
        {
            // Only the exact text "true", in any case, turns the fallback on outside development.
            var allowDevFallback =
                environment.IsDevelopment() ||
                string.Equals(configuration["Talroria:License:AllowDevFallback"], "true", StringComparison.OrdinalIgnoreCase);

            // No licence file. Outside development, and with the evaluation layer not switched
            // off, the host runs on the evaluation trial.
            var gateFreshInstall =
                !allowDevFallback &&
                !string.Equals(configuration["Talroria:License:Evaluation"], "off", StringComparison.OrdinalIgnoreCase);

            // Example: production, AllowDevFallback unset and Evaluation unset gives
            // gateFreshInstall true, so the trial runs.
            if (gateFreshInstall)
            {
                services.AddSingleton(sp =>
                {
                    var loggerFactory = sp.GetService<ILoggerFactory>();
                    var anchor = new ClockAnchor(configuration["Talroria:License:AnchorPath"], loggerFactory?.CreateLogger(typeof(ClockAnchor).FullName!));
                    var configPath = configuration["Talroria:License:ConfigOverridePath"] ?? LicenseActivationPaths.ConfigOverridePath;
                    // The trial checks for evidence of a prior licence.
                    var trial = new EvaluationTrial(anchor, () => EvaluationWitnesses.PriorLicenceEvidence(licensePath, configPath), loggerFactory?.CreateLogger(typeof(EvaluationTrial).FullName!));
                    // GetService returns null rather than throwing when no ISeatCounter is
                    // registered, and this branch registers none itself.
                    return new EvaluationEntitlements(trial, anchor, sp.GetService<ISeatCounter>(), logger: loggerFactory?.CreateLogger(typeof(EvaluationEntitlements).FullName!));
                });
                services.AddSingleton<IEntitlements>(sp => sp.GetRequiredService<EvaluationEntitlements>());
                services.AddHostedService<EvaluationService>();
            }
            else
            {
                services.AddSingleton<IEntitlements>(sp =>
                {
                    var logger = sp.GetService<ILoggerFactory>()?.CreateLogger(typeof(LicensingExtensions).FullName!);
                    // This branch is reached with the fallback on, or with Evaluation set to "off"
                    // in production, which gives LockedEntitlements.
                    if (allowDevFallback)
                    {
                        logger?.LogWarning("DEV entitlements active — no license file configured (Talroria:License:Path). This must NEVER be the case in production.");
                        return new DevEntitlements();
                    }

                    logger?.LogError("No valid license (Talroria:License:Path unset or file missing) — running LOCKED (read-only, no features). Provide a .zlic via Talroria:License:Path, or set Talroria:License:AllowDevFallback=true for a non-production build.");
                    return new LockedEntitlements();
                });
            }
        }
        // The same collection is returned so that calls can be chained.
        return services;
    }
}
