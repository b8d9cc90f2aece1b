namespace TelmeVex.Interfaces
{
    /// <summary>
    /// Receives the bootstrap's progress and errors; the main window implements it.
    /// </summary>
    public interface IProgressHandler
    {
        void SetStatus(string value);
        void SetETA(string value);
        void SetProgress(int value);
        void OnError(Exception e);
    }
}
