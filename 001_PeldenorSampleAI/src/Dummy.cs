/*
 * Keeps a bot idle: it subscribes to transmissions with a handler that ignores them, and Run only
 * sleeps in 100 ms steps without end.
 */
using Peldenor.Bots.AI;

namespace Peldenor.SampleAI
{
    public class Dummy : BotAIBase
    {
        protected override void Init()
        {
            Comm.TransmissionReceived += Comm_TransmissionReceived;
        }

        protected override void Run()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Comm_TransmissionReceived(object sender, TransmissionEventArgs e)
        {
        }
    }
}
