/*
 * Runs one split or unsplit job chosen by the first argument, printing each splitter event as it
 * is raised and then the overall result.
 */
using System;
using split;

// Usage: split <unsplitFolder> <splitFolder> <copy> <splitSizeBytes>
//        unsplit <unsplitFolder> <splitFolder> <copy>
ISplitter splitter = new Splitter();
SplitterEventHandler h = delegate(object sender, SplitterEventArgs e)
{
    Console.WriteLine("{0} From={1} To={2} Successful={3} ErrorMessage={4}", e.EventType, e.From, e.To, e.Successful, e.ErrorMessage);
};
splitter.OnSplitterEvent += h;

bool result;
// Any first argument other than "split" runs UnSplit, and the trailing true is the halt-on-error
// flag.
if (args[0] == "split")
{
    result = splitter.Split(args[1], args[2], Boolean.Parse(args[3]), Int64.Parse(args[4]), true);
}
else
{
    result = splitter.UnSplit(args[1], args[2], Boolean.Parse(args[3]), true);
}
Console.WriteLine("Result: {0}", result);
