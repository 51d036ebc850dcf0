/*
 * Polls up to four XInput controllers on a background thread. It ORs their current chords into a
 * bitmask published through Current, and passes each polled controller's chord, together with the
 * configured chords, to the router. Any commands the router yields go into a concurrent queue that
 * another thread drains with TryDequeue. Volatile fields carry settings and results across
 * threads. Polling idles when every configured chord is 0 and Current has not been read for 2 s.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>手柄读取：独立线程（免占主消息队列）按配置的组合探测全部手柄，
/// 把识别结果统一交给手柄路由引擎裁决，命令进队列交给主程序执行。</summary>
internal sealed class GamepadReader : IDisposable
{
    /// <summary>
    /// A return value of 0 means the controller at that index is connected and its state was
    /// filled.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState(int index, out XInputState state);

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftX;
        public short LeftY;
        public short RightX;
        public short RightY;
    }

    private readonly Thread thread;
    private readonly GamepadRouter router = new GamepadRouter();
    private readonly ConcurrentQueue<VideoCommand> commands = new ConcurrentQueue<VideoCommand>();
    private volatile bool stopped;
    /// <summary>
    /// SetChords replaces the whole array. The loop takes one snapshot per round, so the thread
    /// never reads a half-updated set.
    /// </summary>
    private volatile int[] chords = new int[3];
    private volatile int current = -1;                               // 当前组合
    /// <summary>
    /// Starting 60 s in the past makes the thread idle immediately when no chords are configured,
    /// until something reads Current.
    /// </summary>
    private volatile int lastRead = Environment.TickCount - 60000;   // 无人读取时休眠

    internal GamepadReader()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "GamepadReader" };
        thread.Start();
    }

    internal void SetChords(AppSettings settings) => chords = GamepadChords.For(settings);

    /// <summary>当前识别到的组合（XInput 位掩码）；-1 表示无。</summary>
    internal int Current
    {
        get
        {
            // Reading Current counts as interest and keeps full-rate polling going for the next 2
            // s.
            lastRead = Environment.TickCount;
            return current;
        }
    }

    internal bool TryDequeue(out VideoCommand command) => commands.TryDequeue(out command);

    private void Run()
    {
        var connected = new bool[4];
        try
        {
            int round = 0;
            while (!stopped)
            {
                var held = chords;
                // TickCount subtraction is unchecked, so the 2000 ms comparison still holds when
                // TickCount wraps.
                if (held.All(chord => chord == 0) &&
                    Environment.TickCount - lastRead > 2000)
                {
                    // 无人读取且没有配置组合时闲置，避免后台线程持续 XInput 轮询
                    current = -1;
                    Thread.Sleep(200);
                    // The round counter keeps advancing while idle, so the reconnect-probe cadence
                    // is preserved.
                    round++;
                    continue;
                }
                int combo = 0;
                bool present = false;
                for (int index = 0; index < 4; index++)
                {
                    // 未连接时每 60 轮探测一次手柄是否回来，其余时间略过不问系统
                    if (!connected[index] && round % 60 != 0)
                    {
                        continue;
                    }
                    XInputState state;
                    connected[index] = XInputGetState(index, out state) == 0;
                    // A disconnected slot still sends chord 0 to the router on probe rounds.
                    int chord = connected[index] ? GamepadChords.FromXInput(state.Buttons, state.LeftTrigger, state.RightTrigger) : 0;
                    if (connected[index])
                    {
                        present = true;
                        combo |= chord;
                    }
                    // 把多手柄识别结果统一交给路由裁决
                    foreach (var command in router.Update(index, chord, held))
                    {
                        commands.Enqueue(command);
                    }
                }
                // 没有任何手柄在线时 current=-1
                current = present ? combo : -1;
                Thread.Sleep(15);
                round++;
            }
        }
        catch (DllNotFoundException)
        {
            current = -1;
        }
        catch (EntryPointNotFoundException)
        {
            current = -1;
        }
    }

    public void Dispose()
    {
        stopped = true;
        // Waits at most 500 ms. The thread is a background thread, so it cannot keep the process
        // alive.
        thread.Join(500);
    }
}
