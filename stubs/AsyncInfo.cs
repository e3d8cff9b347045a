// Stand-in for the Windows Runtime async glue: AsyncInfo.Run, the awaiters and AsTask
// (System.WindowsRuntimeSystemExtensions), OpenStreamForWriteAsync
// (System.IO.WindowsRuntimeStorageExtensions) and the array marshalling attributes. Each action
// runs as a Task with its own cancellation source; when the token given to AsTask fires, the
// operation's source is cancelled and the returned task ends Canceled.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            AsyncWork work = new AsyncWork();
            work.Task = AsyncWork.Start(taskProvider, work.Source.Token);
            return work;
        }

        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            AsyncWork<TResult> work = new AsyncWork<TResult>();
            work.ResultTask = AsyncWork.Start(taskProvider, work.Source.Token);
            work.Task = work.ResultTask;
            return work;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ReadOnlyArrayAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class WriteOnlyArrayAttribute : Attribute
    {
    }

    internal class AsyncWork : IAsyncAction
    {
        internal readonly CancellationTokenSource Source = new CancellationTokenSource();
        internal Task Task;

        internal static Task Start(Func<CancellationToken, Task> provider, CancellationToken token)
        {
            try
            {
                return provider(token);
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        internal static Task<TResult> Start<TResult>(Func<CancellationToken, Task<TResult>> provider, CancellationToken token)
        {
            try
            {
                return provider(token);
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }

        /// <summary>
        /// Ends Canceled when the token fires, after cancelling the operation itself.
        /// </summary>
        internal async Task Watch(CancellationToken token)
        {
            using (token.Register(Source.Cancel))
            {
                try
                {
                    await Task.WaitAsync(token);
                }
                catch (OperationCanceledException ex) when (!(ex is TaskCanceledException))
                {
                    throw new TaskCanceledException(ex.Message, ex);
                }
            }
        }
    }

    internal class AsyncWork<TResult> : AsyncWork, IAsyncOperation<TResult>
    {
        internal Task<TResult> ResultTask;

        internal async Task<TResult> WatchResult(CancellationToken token)
        {
            await Watch(token);
            return ResultTask.Result;
        }
    }

    internal sealed class AsyncWork<TResult, TProgress> : AsyncWork<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal static AsyncWork<TResult, TProgress> Run(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            AsyncWork<TResult, TProgress> work = new AsyncWork<TResult, TProgress>();
            work.ResultTask = Start(taskProvider, work.Source.Token);
            work.Task = work.ResultTask;
            return work;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only an action made by this stub's AsyncInfo.Run (an AsyncWork) can be awaited; any
        /// other IAsyncAction throws InvalidCastException at the cast, while the library's
        /// GetAwaiter takes any implementation. The other extensions here cast the same way.
        /// </summary>
        public static TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction source)
        {
            return ((AsyncWork)source).Task.GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
        {
            return ((AsyncWork<TResult>)source).ResultTask.GetAwaiter();
        }

        public static Task AsTask(this global::Windows.Foundation.IAsyncAction source, CancellationToken cancellationToken)
        {
            return ((AsyncWork)source).Watch(cancellationToken);
        }

        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            return ((AsyncWork<TResult>)source).WatchResult(cancellationToken);
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this global::Windows.Foundation.IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken)
        {
            // The operation is cast to AsyncWork<TResult>, so only one made by AsyncWork<TResult,
            // TProgress>.Run in this stub works, and no progress is ever reported, unlike the
            // library.
            return ((AsyncWork<TResult>)source).WatchResult(cancellationToken);
        }

        public static global::Windows.Foundation.IAsyncAction AsAsyncAction(this Task source)
        {
            return AsyncInfo.Run(token => source);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.IStorageFile windowsRuntimeFile)
        {
            string path = ((global::Windows.Storage.StorageFile)windowsRuntimeFile).Path;
            return Task.FromResult<Stream>(new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write));
        }
    }
}
