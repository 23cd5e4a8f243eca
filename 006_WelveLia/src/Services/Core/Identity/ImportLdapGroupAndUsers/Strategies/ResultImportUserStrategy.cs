/*
 * Carries the outcome of one user-import step: which step ran, whether it completed, and an
 * optional error message.
 */
using WelveLia.Shared.Enums;
using WelveLia.Shared.Interfaces.Services;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Strategies
{
    public class ResultImportUserStrategy : IResultStepUsersStrategy
    {
        public ResultImportUserStrategy(ImportUserOperationEnum step,
            bool isComplete = true,
            string errors = null) {
            Step = step;
            IsComplete = isComplete;
            Error = errors;
        }

        /// <summary>
        /// Any result built through this overload with an error message is marked incomplete.
        /// </summary>
        public ResultImportUserStrategy(ImportUserOperationEnum step, string errors)
            : this(step, false, errors) {
        }

        public ImportUserOperationEnum Step { get; }

        public bool IsComplete { get; }

        public string Error { get; }
    }
}
