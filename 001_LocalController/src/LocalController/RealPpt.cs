/*
 * Reads and drives a running PowerPoint through COM late binding: App attaches to the open
 * application, GetState fills a PptState snapshot of name, position, slide count and title, and Do
 * steps the first slideshow window forward or back. Each call re-attaches and no state is shared;
 * errors become messages instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;

public class RealPpt : IPpt
{
    static object App()
    {
        // Failing to attach yields null, so callers report that PowerPoint is not open.
        try { return Marshal.GetActiveObject("PowerPoint.Application"); }
        catch { return null; }
    }
    public PptState GetState()
    {
        PptState s = new PptState { App = "PowerPoint" };
        try
        {
            dynamic app = App();
            if (app == null) { s.App = "PowerPoint is not open"; return s; }
            try { s.Name = (string)app.ActivePresentation.Name; } catch { }
            int count = (int)app.SlideShowWindows.Count;
            if (count < 1) return s;   // editing only -> no slideshow state
            dynamic win = app.SlideShowWindows.Item(1);
            s.Current = (int)win.View.CurrentShowPosition;
            try
            {
                s.Name = (string)win.Presentation.Name;
                s.Total = (int)win.Presentation.Slides.Count;
            }
            catch { }
            try { s.Title = (string)win.View.Slide.Shapes.Title.TextFrame.TextRange.Text; } catch { }
            // A positive show position counts as running, e.g. 3 gives true and 0 gives false.
            s.Running = s.Current > 0;
        }
        catch (Exception e) { s.App = "PowerPoint: " + e.Message; s.Running = false; }
        return s;
    }
    public string Do(string action)
    {
        try
        {
            dynamic app = App();
            if (app == null) return "PowerPoint is not open";
            if ((int)app.SlideShowWindows.Count < 1) return "No slideshow is running";
            dynamic win = app.SlideShowWindows.Item(1);
            dynamic view = win.View;
            if (action == "next")
            {
                // Guard against excess advances overshooting the last slide.
                try
                {
                    int cur = (int)view.CurrentShowPosition;
                    int total = (int)win.Presentation.Slides.Count;
                    int clicks = (int)view.GetClickCount();
                    // Animation clicks left on this slide, e.g. 4 clicks at index 4 leaves 0, so
                    // on the last slide Next is refused.
                    int remaining = clicks - (int)view.GetClickIndex();
                    if (cur >= total && remaining <= 0) return "Already on the last slide";
                }
                catch { }
                view.Next();
            }
            else if (action == "prev") view.Previous();
            else return "Unknown command " + action;
            // Null signals success; any string returned is a message.
            return null;
        }
        catch (Exception e) { return "PowerPoint error: " + e.Message; }
    }
}
