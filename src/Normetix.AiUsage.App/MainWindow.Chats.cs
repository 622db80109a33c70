using System.Windows;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow
{
    // Chat-page filter (search, project, model, source, origin, change dates); used by UpdateChatRows.
    private bool ThreadMatchesFilter(ThreadInfo thread)
    {
        // Human labels are deliberately excluded: model names and percentages are derived at render
        // time, so "gpt 55" or "۶۶٪" must not turn every row into a coincidental substring match.
        bool text = string.IsNullOrWhiteSpace(_chatSearch) || new[] { thread.Title, thread.Id, thread.Project, thread.Model }.Any(x => x?.Contains(_chatSearch, StringComparison.OrdinalIgnoreCase) == true);
        // Date bounds compare local calendar dates and include both ends. A thread with a null
        // UpdatedAt fails any active date bound, because the lifted comparison is false.
        return text && (_projectFilter is null || thread.Project == _projectFilter) && (_modelFilter is null || thread.Model == _modelFilter) && (_sourceFilter is null || thread.Source == _sourceFilter) && (_originFilter is null || CurrentOrigin(thread.Origin).Kind == _originFilter) && (_fromDate is null || thread.UpdatedAt?.LocalDateTime.Date >= _fromDate.Value.Date) && (_toDate is null || thread.UpdatedAt?.LocalDateTime.Date <= _toDate.Value.Date);
    }
}
