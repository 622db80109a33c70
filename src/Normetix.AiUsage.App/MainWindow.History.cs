using System.Windows;

namespace Normetix.AiUsage.App;

// History page actions: sanitized export and confirmed deletion of the local history.
public sealed partial class MainWindow
{
    /// <summary>
    /// Export failures show a warning and are not rethrown.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        try
        {
            var path = await _service.ExportAsync(format);
            ShowMessage("گزارش پاک‌سازی‌شده ذخیره شد:\n" + path, "خروجی تاریخچه");
        }
        catch (Exception ex) { ShowMessage(SafeMessage(ex, "خروجی ساخته نشد؛ تاریخچهٔ محلی تغییر نکرد."), "خروجی تاریخچه", MessageBoxImage.Warning); }
    }

    private async Task ConfirmDeleteHistoryAsync()
    {
        // Declining the confirmation returns before the service is called, so nothing is deleted
        // and the page is not re-rendered.
        if (!Confirm("تاریخچهٔ محلی این حساب (مشاهدات سهمیه، گفت‌وگوها و زمان‌بندی‌های ذخیره‌شده) حذف شود؟ این کار برگشت‌پذیر نیست و داده‌ای در حساب کدکس حذف نمی‌شود.", "پاک‌کردن تاریخچهٔ محلی")) return;
        try
        {
            await _service.DeleteHistoryAsync();
            _operationNotice = "تاریخچهٔ محلی حذف شد.";
        }
        catch (Exception ex) { ShowMessage(SafeMessage(ex, "حذف تاریخچه انجام نشد؛ داده‌ها دست‌نخورده ماندند."), "پاک‌کردن تاریخچهٔ محلی", MessageBoxImage.Warning); }
        // Re-renders after success and failure alike, which is what shows the notice set above.
        RenderPage();
    }
}
