/*
 * Appends per-task speed samples to a JSON list file beside the settings. Each call rewrites the
 * whole file under a lock and trims the list to the newest 500 entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AllaVel
{
    /// <summary>一条下载速度样本：哪家网盘、开了多少线程、峰值速度、是否卡过、是否下完。</summary>
    [DataContract]
    public sealed class AdvisorSample
    {
        /// <summary>
        /// The DataMember orders fix the field order in the JSON written by
        /// DataContractJsonSerializer.
        /// </summary>
        [DataMember(Order = 1)] public int PanKind { get; set; }
        [DataMember(Order = 2)] public int Threads { get; set; }
        [DataMember(Order = 3)] public long PeakBps { get; set; }
        [DataMember(Order = 4)] public bool Stalled { get; set; }
        [DataMember(Order = 5)] public bool Completed { get; set; }
        /// <summary>UTC ticks。</summary>
        [DataMember(Order = 6)] public long TimeTicks { get; set; }
    }

    /// <summary>
    /// 速度样本库：每个任务结束时记一条，存在设置文件同目录的 AllaVel.advisor.json，
    /// 只留最近 MaxSamples 条（线程数建议的依据）。
    /// </summary>
    internal static class AdvisorStore
    {
        private const int MaxSamples = 500;
        /// <summary>
        /// The lock serializes read-modify-write within this process only.
        /// </summary>
        private static readonly object Gate = new object();

        public static Action<string> LogSink { get; set; }

        private static string StatePath => SettingsStore.BesideSettings("AllaVel.advisor.json");

        public static void RecordSample(AdvisorSample sample)
        {
            if (sample == null) return;
            lock (Gate)
            {
                // The same serializer reads the old list and writes the new one, so both use the
                // List<AdvisorSample> contract.
                var ser = new DataContractJsonSerializer(typeof(List<AdvisorSample>));
                List<AdvisorSample> list = null;
                try
                {
                    if (File.Exists(StatePath))
                        using (var fs = File.OpenRead(StatePath))
                            list = ser.ReadObject(fs) as List<AdvisorSample>;
                }
                catch (Exception ex)
                {
                    // A broken sample file is simply started over: samples are only hints.
                    LogSink?.Invoke("速度样本读不动（" + ex.GetType().Name + "），已重新开始记录。");
                }
                list ??= new List<AdvisorSample>();
                // Null entries read back from the file are dropped before the new sample is added.
                list.RemoveAll(s => s == null);
                list.Add(sample);
                // The oldest samples sit at the front, so with 503 entries the first 3 are
                // removed.
                if (list.Count > MaxSamples) list.RemoveRange(0, list.Count - MaxSamples);
                // A failed write is reported to LogSink only; RecordSample itself does not throw
                // on it.
                if (!AllaVel.Core.Storage.AtomicFile.Write(StatePath, fs => ser.WriteObject(fs, list), out var failure))
                    LogSink?.Invoke("速度样本保存失败：" + (failure == null ? "未知原因" : failure.Message));
            }
        }
    }
}
