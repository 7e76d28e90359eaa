/*
 * Carries a context string and an integer progress value, both set once by the constructor and
 * read-only afterwards.
 */
namespace TivaCUpdater.Updater;


public class UpdateProgressEventArgs
{
    public string Context { get; }
    public int Progress { get; }

    public UpdateProgressEventArgs(string context, int progress)
    {
        Context = context;
        Progress = progress;
    }
}
