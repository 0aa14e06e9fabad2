/*
 * Drives a controller the way the host does and collects its notifications. OnMessage feeds a
 * blocking queue from before Connect, so messages raised during connect are kept. Execute and
 * Received turn replies and notification values into text to compare. Dispose disconnects.
 */
using CaoProv.DorvaLin.MAVLink_CLIENT;
using ORiN2.ManagedCaoProvBase;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

// コントローラのスレッドはポーリングするため並列実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaoProv.Tests
{
    /// <summary>
    /// ホストと同じ呼び出しでコントローラを接続し、OnMessage を集める
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public readonly CaoManagedProvController Controller = new CaoManagedProvController();
        private readonly BlockingCollection<CaoManagedProvMessage> m_Messages = new BlockingCollection<CaoManagedProvMessage>();

        public Session(string option)
        {
            // The handler is subscribed before Connect because FireOnMessage throws when no
            // handler is attached.
            Controller.OnMessage += m_Messages.Add;
            Controller.Connect("", option);
        }

        public static string Tcp(int port)
        {
            return $"ConnMode=1,IP=127.0.0.1,Port={port}";
        }

        /// <summary>Execute(文字列配列)の戻り値をカンマ区切りで</summary>
        public string Execute(string command, params string[] fields)
        {
            return Text(Controller.Execute(command, fields));
        }

        /// <summary>条件に合う通知を待つ</summary>
        public bool Received(string description, Func<object[], bool> match, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The wait is the time left, never negative. Messages that do not match are taken and
            // dropped, so a later call cannot see them.
            while (m_Messages.TryTake(out var message, TimeSpan.FromMilliseconds(Math.Max(0, (end - DateTime.Now).TotalMilliseconds))))
            {
                if (message.Description == description && match((object[])message.Value))
                {
                    return true;
                }
            }
            return false;
        }

        public static string Text(object value)
        {
            // Arrays are joined by commas, so an ack array of 77, 400, 0, 0, 0, 255, 190 gives
            // "77,400,0,0,0,255,190". Other values use ToString, and null stays null.
            return value is Array array ? string.Join(",", array.Cast<object>()) : value?.ToString();
        }

        public void Dispose()
        {
            Controller.Disconnect();
        }
    }
}
