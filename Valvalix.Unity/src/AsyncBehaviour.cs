using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valvalix.Unity
{
    /// <summary>
    /// A behaviour that runs loops on background tasks; their token is cancelled when the behaviour
    /// is destroyed.
    /// </summary>
    public class AsyncBehaviour : MonoBehaviour
    {
        private readonly CancellationTokenSource m_Cancellation = new CancellationTokenSource();

        /// <summary>
        /// An end by cancellation, even one wrapped as an inner exception, is a normal end; any
        /// other exception is logged.
        /// </summary>
        protected void Run(Action<CancellationToken> loop)
        {
            var token = m_Cancellation.Token;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    loop(token);
                }
                catch (Exception e) when (token.IsCancellationRequested && IsCancellation(e))
                {
                }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Throws OperationCanceledException as soon as the token is cancelled.
        /// </summary>
        protected static void Wait(int milliseconds, CancellationToken token)
        {
            token.WaitHandle.WaitOne(milliseconds);
            token.ThrowIfCancellationRequested();
        }

        protected virtual void OnDestroy()
        {
            m_Cancellation.Cancel();
        }

        private static bool IsCancellation(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is OperationCanceledException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
