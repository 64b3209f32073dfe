using System;
using System.Threading;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Implements a delegate to process errors when handling retries executions
    /// </summary>
    /// <param name="ex">The <see cref="Exception"/> containing exception thrown during function execution.</param>
    /// <returns>
    /// Returns true wanting to cancel remaing operations, false otherwise
    /// </returns>
    public delegate bool RetryCallback(Exception ex);

    /// <summary>
    /// Implements an helper class with retries operations
    /// </summary>
    public static class RetryHandler
    {
        #region Methods

        /// <summary>
        /// Applies retry policy to an operation.
        /// </summary>
        /// <typeparam name="T">The type of object to return.</typeparam>
        /// <param name="retries">The amount of retries.</param>
        /// <param name="delay">The delay in ms between each retry.</param>
        /// <param name="function">The function to apply.</param>
        /// <returns>
        /// Returns an instance of type T according to executed operation.
        /// </returns>
        public static T Execute<T>(int retries, int delay, Func<T> function)
        {
            return Execute(retries, delay, null, function);
        }

        /// <summary>
        /// Applies retry policy to an operation.
        /// </summary>
        /// <typeparam name="T">The type of object to return.</typeparam>
        /// <param name="retries">The amount of retries.</param>
        /// <param name="delay">The delay in ms between each retry.</param>
        /// <param name="callback">An delagete to handle errors.</param>
        /// <param name="function">The function to apply.</param>
        /// <returns>
        /// Returns an instance of type T according to executed operation.
        /// </returns>
        public static T Execute<T>(int retries, int delay, RetryCallback callback, Func<T> function)
        {
            // "retries" counts the attempts after the first call. Example: retries 3 with delay
            // 500 means up to 4 calls and 1.5 s of sleeping. Zero or negative retries means a
            // single call.
            try
            {
                return function();  // execute function
            }
            catch (Exception ex)
            {
                // The post-decrement tests the value before decrementing, so the recursive call
                // receives one fewer. The callback runs for every failure except the last, which
                // is rethrown with its original stack.
                if (retries-- > 0)              // instead of --retries
                {
                    bool abort = false;
                    if (callback != null)
                    {
                        abort = callback(ex);
                    }

                        
                    // A callback that returns true ends the retries and returns default(T) instead
                    // of throwing.
                    if (!abort)
                    { 
                        Thread.Sleep(delay);
                        // Each retry adds a stack frame, so the stack grows with the retry count.
                        return Execute(retries, delay, callback, function);  // recursive
                    }
                    else
                        return default(T);
                }

                throw;
            }
        }

        /// <summary>
        /// Applies a retry policy to an operation without a return value.
        /// </summary>
        /// <param name="retries">The amount of retries.</param>
        /// <param name="delay">The delay in ms between each retry.</param>
        /// <param name="function">The void function to apply.</param>
        public static void Execute(int retries, int delay, Action function)
        {
            Execute(retries, delay, null, function);
        }

        /// <summary>
        /// Applies a retry policy to an operation without a return value.
        /// </summary>
        /// <param name="retries">The amount of retries.</param>
        /// <param name="delay">The delay in ms between each retry.</param>
        /// <param name="callback">An delagete to handle errors.</param>
        /// <param name="function">The void function to apply.</param>
        public static void Execute(int retries, int delay, RetryCallback callback, Action function)
        {
            try
            {
                function();
            }
            catch (Exception ex)
            {
                if (retries-- > 0)              // instead of --retries
                {
                    bool abort = false;
                    if (callback != null)
                    {
                        abort = callback(ex);
                    }


                    // A callback that returns true ends the retries without rethrowing the
                    // exception.
                    if (!abort)
                    {
                        Thread.Sleep(delay);
                        Execute(retries, delay, callback, function);  // recursive
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        #endregion Methods
    }
}
