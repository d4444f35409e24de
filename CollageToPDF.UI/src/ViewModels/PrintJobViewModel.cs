/*
 * Wraps a stored PrintJob for read-only display in a list, formatting the date as day/month/year
 * with 24-hour time and money with two decimals.
 */
using CollageToPDF.Core.Models;

namespace CollageToPDF.UI.ViewModels;

public class PrintJobViewModel
{
    private readonly PrintJob _job;

    public PrintJobViewModel(PrintJob job)
    {
        _job = job;
    }

    public int Id => _job.Id;
    public string PrintedAtDisplay => _job.PrintedAt.ToString("dd/MM/yyyy HH:mm");
    public string Mode => _job.Mode;
    public int PageCount => _job.PageCount;
    /// <summary>
    /// A missing cost or price shows as a dash rather than $0.00.
    /// </summary>
    public string InkCostDisplay => _job.InkCost.HasValue ? $"${_job.InkCost.Value:F2}" : "-";
    public string PriceDisplay => _job.PriceCharged.HasValue ? $"${_job.PriceCharged.Value:F2}" : "-";
}
