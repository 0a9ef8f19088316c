// Stand-in for Gemstone.Threading.SynchronizedOperations, which no registry serves: one run at a time on a
// background thread; a call during a run makes one more run.
namespace Gemstone.Threading.SynchronizedOperations;

public class LongSynchronizedOperation(Action action, Action<Exception> exceptionAction)
{
    private readonly Lock m_lock = new();
    private bool m_running;
    private bool m_pending;

    public void RunAsync()
    {
        lock (m_lock)
        {
            if (m_running)
            {
                m_pending = true;
                return;
            }

            m_running = true;
        }

        new Thread(Run) { IsBackground = true }.Start();
    }

    private void Run()
    {
        while (true)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                exceptionAction(ex);
            }

            lock (m_lock)
            {
                m_running = m_pending;
                m_pending = false;

                if (!m_running)
                    return;
            }
        }
    }
}
