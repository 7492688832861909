using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Elmevik.Services;

/// <summary>
/// Receipt printer status and the test receipt, for the printer chosen under Printer Setup or the
/// default printer when none is chosen.
/// </summary>
public static class PrinterService
{
    /// <summary>Ready when the printer exists and is neither offline nor in error.</summary>
    public static bool PrinterReady(out string text)
    {
        var queue = FindQueue();
        if (queue == null)
        {
            text = "No printer set up";
            return false;
        }
        bool ready = !queue.IsOffline && !queue.IsInError;
        text = $"{queue.FullName} • {(ready ? "Ready" : queue.QueueStatus.ToString())}";
        return ready;
    }

    /// <summary>Prints a short test receipt; false when no printer is set up.</summary>
    public static bool PrintTestReceipt()
    {
        var queue = FindQueue();
        if (queue == null) return false;

        var s = SettingsService.Current;
        var doc = new FlowDocument { FontFamily = new FontFamily("Consolas"), FontSize = 12, PagePadding = new Thickness(8) };
        doc.Blocks.Add(new Paragraph(new Run("Test Receipt")) { FontSize = 16, FontWeight = FontWeights.Bold });
        doc.Blocks.Add(new Paragraph(new Run(
            $"Device ID: {s.DeviceId}\nSerial: {s.SerialNumber}\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\nVersion: v{AppVersion.VersionName}")));

        var dialog = new PrintDialog { PrintQueue = queue };
        // The receipt is one column as wide as the paper, so narrow receipt rolls are not split.
        doc.ColumnWidth = dialog.PrintableAreaWidth;
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Test Receipt");
        KioskLog.i("Printer", "Test receipt sent to " + queue.FullName);
        return true;
    }

    private static PrintQueue? FindQueue()
    {
        try
        {
            var name = SettingsService.Current.PrinterName;
            if (string.IsNullOrEmpty(name)) return LocalPrintServer.GetDefaultPrintQueue();
            return new LocalPrintServer()
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => q.FullName == name);
        }
        catch (Exception ex)
        {
            // No default printer, or the spooler is not running.
            KioskLog.w("Printer", "No print queue: " + ex.Message);
            return null;
        }
    }
}
