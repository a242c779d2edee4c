/*
 * Reads and records host validation results for a scope and its module scopes. The checks recurse
 * through ModuleScopes, so a scope counts as done or clean only when every nested module does too.
 * HandleError records an error and aborts the step by throwing HostValidationErrorException.
 */
using System.Linq;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.SharedLogic.HostValidation;
using Vallalin.SharedLogic.HostValidation.Exceptions;

namespace Vallalin.SharedLogic.Extensions
{
    public static class ValidationScopeExtensions
    {
        /// <summary>
        /// True only when this scope and every nested module are Done with empty error and warning
        /// lists; a single warning anywhere makes it false.
        /// </summary>
        public static bool IsDoneWithNoErrorsAndWarnings(this IHostValidationScope scope)
        {
            return scope.Result.Status == HostValidationStatus.Done &&
                   !scope.Result.Errors.Any() &&
                   !scope.Result.Warnings.Any() &&
                   scope.ModuleScopes.All(x => x.IsDoneWithNoErrorsAndWarnings());
        }

        public static bool IsDone(this IHostValidationScope scope)
        {
            return scope.Result.Status == HostValidationStatus.Done &&
                   scope.ModuleScopes.All(x => x.IsDone());
        }

        /// <summary>
        /// True if this scope or any nested module has its transient flag set.
        /// </summary>
        public static bool IsAnyTransientErrorOrWarning(this IHostValidationScope scope)
        {
            return scope.IsAnyTransientErrorOrWarning ||
                   scope.ModuleScopes.Any(x => x.IsAnyTransientErrorOrWarning());
        }

        /// <summary>
        /// Builds the top-level result and appends one result per direct module scope. The nested
        /// modules of those modules are not added.
        /// </summary>
        public static HostValidationResult GetAggregatedValidationResult(this IHostValidationScope scope)
        {
            var result = ToResult(scope);

            result.Modules = new();

            foreach (var moduleScope in scope.ModuleScopes)
            {
                result.Modules.Add(ToResult(moduleScope));
            }

            return result;
        }

        /// <summary>
        /// With AutoDetectProfile, an error already recorded is ignored and the method returns
        /// without throwing. A new error is added, marks the scope transient and throws. Without
        /// auto-detection every call adds the error, even a repeat, and throws.
        /// </summary>
        internal static void HandleError(
            this HostValidationScope scope,
            string error)
        {
            if (scope.AutoDetectProfile)
            {
                if (!scope.Result.Errors.Contains(error))
                {
                    scope.Result.Errors.Add(error);
                    scope.IsAnyTransientErrorOrWarning = true;
                    throw new HostValidationErrorException();
                }
            }
            else
            {
                scope.Result.Errors.Add(error);
                scope.IsAnyTransientErrorOrWarning = true;
                throw new HostValidationErrorException();
            }
        }

        /// <summary>
        /// Errors and warnings are copied into new sets, so later changes to the scope do not alter
        /// the returned result.
        /// </summary>
        internal static HostValidationResult ToResult(IHostValidationScope hostValidationScope)
        {
            var hostValidationResult = new HostValidationResult()
            {
                Id = hostValidationScope.Result.Id,
                Status = hostValidationScope.Result.Status,
                Errors = hostValidationScope.Result.Errors.ToHashSet(),
                Warnings = hostValidationScope.Result.Warnings.ToHashSet(),
                Slot = hostValidationScope.Result.Slot,
            };
            return hostValidationResult;
        }
    }
}
