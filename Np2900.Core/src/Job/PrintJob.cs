using Np2900.Core.Capt;
using Np2900.Core.Render;

namespace Np2900.Core.Job;

/// <summary>How a job's printing ended. Pages count the whole document: <see cref="Pages"/> is
/// its page count and <see cref="PagesDone"/> includes the pages before the start page.</summary>
public sealed record PrintJobResult(
  CaptOutcome Outcome,
  CaptFailure Failure,
  int Pages,
  int PagesDone,
  bool OtherSize,
  bool RenderFailed,
  byte ServiceUnit,
  string Detail);

/// <summary>One printing of a PDF: open it, make the pages from the start page on and send them
/// through a CAPT session.</summary>
public sealed class PrintJob
{
  private readonly ICaptLink _link;
  private readonly PageRenderer _renderer;
  private readonly Action<string> _log;

  public PrintJob(ICaptLink link, PageRenderer renderer, Action<string> log)
  {
    _link = link;
    _renderer = renderer;
    _log = log;
  }

  /// <summary>How the printing session is made</summary>
  public Func<ICaptLink, Action<string>, CaptSession> SessionFactory { get; init; } =
    static (l, lg) => new CaptSession(l, lg);

  /// <summary>Makes one page; when null, the renderer does</summary>
  public Func<PdfiumDocument, int, RenderedPage>? Render { get; init; }

  /// <summary>Prints pages <paramref name="startAt"/> (0-based) to the end. A PDF that cannot be
  /// opened fails with <see cref="PrintJobResult.RenderFailed"/> before anything is sent</summary>
  public PrintJobResult Print(byte[] pdf, int startAt, IProgress<CaptProgress> progress, CancellationToken ct)
  {
    PdfiumDocument doc;
    try
    {
      doc = new PdfiumDocument(pdf);
    }
    catch (InvalidDataException ex)
    {
      _log(ex.Message);
      return new PrintJobResult(CaptOutcome.Failed, CaptFailure.PageUnavailable, 0, startAt, false, true, 0xFF,
        ex.Message);
    }

    using (doc)
    {
      var pages = doc.PageCount;
      var otherSize = false;
      if (pages == 0)
      {
        return new PrintJobResult(CaptOutcome.Failed, CaptFailure.PageUnavailable, 0, startAt, false, true, 0xFF,
          "the document has no pages");
      }

      CaptPageData GetPage(int index)
      {
        try
        {
          var page = Render?.Invoke(doc, index) ?? _renderer.Render(doc, index);
          otherSize |= page.OtherSize;
          return page.Data;
        }
        catch (Exception ex) when (ex is not (CaptPageTooLargeException or CaptPageUnavailableException))
        {
          throw new CaptPageUnavailableException($"page {index + 1} cannot be made: {ex.Message}", ex);
        }
      }

      // a CAPT job carries at most CaptSession.MaxPages pages: a longer document goes as several, one after another
      var first = startAt;
      CaptResult r;
      do
      {
        var at = first;
        var session = SessionFactory(_link, _log);
        r = session.Print(Math.Min(CaptSession.MaxPages, pages - at), i => GetPage(at + i), new WholeDocument(progress, at, pages), ct);
        first += r.PagesDone;
      } while (r.Outcome == CaptOutcome.Printed && first < pages);

      return new PrintJobResult(r.Outcome, r.Failure, pages, first, otherSize,
        r.Failure == CaptFailure.PageUnavailable, r.ServiceUnit, r.Detail);
    }
  }

  /// <summary>Passes a session's progress on, counted over the whole document</summary>
  private sealed class WholeDocument(IProgress<CaptProgress> inner, int startAt, int pages) : IProgress<CaptProgress>
  {
    public void Report(CaptProgress p) =>
      inner.Report(p with { PagesSent = startAt + p.PagesSent, PagesDone = startAt + p.PagesDone, Pages = pages });
  }
}
