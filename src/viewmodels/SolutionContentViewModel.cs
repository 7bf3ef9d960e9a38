using System;
using CORE;

namespace cer_component.viewmodels
{
    /// <summary>
    /// What the views show of a solution that the report server sent back. A link the solution
    /// does not give is null.
    /// </summary>
    public class SolutionContentViewModel
    {
        public SolutionContentViewModel(ReportSolution solution)
        {
            SolutionName = solution.SolutionName;
            SolutionText = solution.SolutionText;
            ContactSupportLink = ToUri(solution.ContactSupportLink);
            AutodeskAccountLink = ToUri(solution.AccountLink);
            ContactDeveloperLink = ToUri(solution.ContactDeveloperLink);
        }

        private static Uri ToUri(string link)
        {
            return String.IsNullOrEmpty(link) ? null : new Uri(link);
        }

        public string SolutionName { get; }
        public string SolutionText { get; }
        public Uri ContactSupportLink { get; }
        public Uri AutodeskAccountLink { get; }
        public Uri ContactDeveloperLink { get; }
    }
}
