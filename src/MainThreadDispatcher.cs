/*
 * Queues actions from any thread in a ConcurrentQueue and runs them, in order, when Update drains
 * the queue.
 */
using System.Collections.Concurrent;
using Verse;

public static class MainThreadDispatcher
{
    private static readonly ConcurrentQueue<System.Action> executionQueue =
        new ConcurrentQueue<System.Action>();

    // 백그라운드 스레드에서 호출하는 메서드
    public static void Enqueue(System.Action action)
    {
        executionQueue.Enqueue(action);
    }

    // Unity 메인 스레드 Update()에서 매 프레임 호출
    public static void Update()
    {
        // Actions enqueued while this loop runs are also picked up in the same call.
        while (executionQueue.TryDequeue(out System.Action action))
            action?.Invoke();
    }
}
