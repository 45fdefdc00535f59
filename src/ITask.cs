/*
 * A unit of work executed on a given ThreadPool, with an active flag and a Done call.
 */
namespace Welrano.Net
{
    public interface ITask
    {
        void Execute(ThreadPool tp);

        bool Active { get; set; }

        void Done();
    }
}
