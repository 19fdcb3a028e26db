/*
 * Carries a templater, a binding context and a cancellation token through a run, and checks the
 * token only on every 1024th call to Run.
 */
namespace Templating
{
    using ELVIVEX.Templater;

    using System.Threading;
	
    class ExpansionRunner
    {
        public readonly ITemplater templater;
        public readonly TableBinder context;
        public readonly CancellationToken Cancellation;
        private int callCount;

        public ExpansionRunner(ITemplater templater, TableBinder context, CancellationToken cancellation)
        {
            this.templater = templater;
            this.context = context;
            Cancellation = cancellation;
        }

        public ExpansionRunner WithContext(TableBinder newContext)
        {
            // The new runner keeps the templater and token but starts its own call count at zero.
            return new ExpansionRunner(templater, newContext, Cancellation);
        }

        public void Run()
        {
            ++callCount;
            // On reaching 1024 it throws if cancellation was requested; otherwise the count
            // restarts.
            if (callCount == 1024)
            {
                var token = Cancellation;
                token.ThrowIfCancellationRequested();
                callCount = 0;
            }
        }
    }
}
