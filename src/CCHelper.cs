/*
 * Static helpers for the call-center layer. They translate enums between the internal service
 * types and the ATCallCenter API types, and read and write a "key=value;key=value" extension
 * string. They also resample audio to 8000 Hz, 8-bit, mono WAV with NAudio. The enum translations
 * are pure switch maps, and each has a fallback for unlisted values. AddDBExtension and
 * GetDBExtension are built on TryGetDictionaryFromString and TryGetStringFromDictionary, and they
 * escape ';' and '=' inside values so the values survive the round trip. Convert2wav never throws
 * on bad audio: it logs the failure and hands back the input bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.Srv;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
    internal static class CCHelper
    {
        #region Methods

        #region Conversions

        /// <summary>
        /// Maps the seven named simple states one to one onto AgentState; any other value,
        /// including the API's own Unknown, becomes AgentState.Unknown.
        /// </summary>
        internal static AgentState ATCallCenterAgentSimpleStateToAgentState(ATCallCenterAgentSimpleState a_state)
        {
            switch (a_state)
            {
                case ATCallCenterAgentSimpleState.Available:
                    return AgentState.Available;

                case ATCallCenterAgentSimpleState.AvailableWithWrapUp:
                    return AgentState.AvailableWithWrapUp;

                case ATCallCenterAgentSimpleState.InAQueueCall:
                    return AgentState.InAQueueCall;

                case ATCallCenterAgentSimpleState.LoggedOut:
                    return AgentState.LoggedOut;

                case ATCallCenterAgentSimpleState.OnBreak:
                    return AgentState.OnBreak;

                case ATCallCenterAgentSimpleState.Receiving:
                    return AgentState.Receiving;

                case ATCallCenterAgentSimpleState.WrapUp:
                    return AgentState.WrapUp;

                default:
                    return AgentState.Unknown;
            }
        }

        /// <summary>
        /// Inverse of ATCallCenterAgentSimpleStateToAgentState, so the seven named states
        /// round-trip unchanged; any other AgentState becomes ATCallCenterAgentSimpleState.Unknown.
        /// </summary>
        internal static ATCallCenterAgentSimpleState AgentStateToATCallCenterAgentSimpleState(AgentState a_state)
        {
            switch (a_state)
            {
                case AgentState.Available:
                    return ATCallCenterAgentSimpleState.Available;

                case AgentState.AvailableWithWrapUp:
                    return ATCallCenterAgentSimpleState.AvailableWithWrapUp;

                case AgentState.InAQueueCall:
                    return ATCallCenterAgentSimpleState.InAQueueCall;

                case AgentState.LoggedOut:
                    return ATCallCenterAgentSimpleState.LoggedOut;

                case AgentState.OnBreak:
                    return ATCallCenterAgentSimpleState.OnBreak;

                case AgentState.Receiving:
                    return ATCallCenterAgentSimpleState.Receiving;

                case AgentState.WrapUp:
                    return ATCallCenterAgentSimpleState.WrapUp;

                default:
                    return ATCallCenterAgentSimpleState.Unknown;
            }
        }

        /// <summary>
        /// Produces lowercase, hyphenated strategy names. An unlisted value falls back to
        /// "round-robin", the same text RoundRobin yields, so the output cannot show whether round
        /// robin was chosen or defaulted.
        /// </summary>
        internal static string StrategyToLowerString(ATCallCenterQueueStrategy a_strategy)
        {
            switch (a_strategy)
            {
                case ATCallCenterQueueStrategy.AllAtTheSameTime:
                    return "ring-all";

                case ATCallCenterQueueStrategy.LongestAgentIdle:
                    return "longest-idle-agent";

                case ATCallCenterQueueStrategy.RoundRobin:
                    return "round-robin";

                case ATCallCenterQueueStrategy.TopDown:
                    return "top-down";

                case ATCallCenterQueueStrategy.AgentWithLeastTalkTime:
                    return "agent-with-least-talk-time";

                case ATCallCenterQueueStrategy.AgentWithFewestCalls:
                    return "agent-with-fewest-calls";

                case ATCallCenterQueueStrategy.SequentiallyByAgentOrder:
                    return "sequentially-by-agent-order";

                case ATCallCenterQueueStrategy.Random:
                    return "random";

                case ATCallCenterQueueStrategy.RingProgressively:
                    return "ring-progressively";

                default:
                    return "round-robin";
            }
        }

        /// <summary>
        /// Named causes map by name; None and any unlisted value both give
        /// ATCallCenterQueueEndCause.None.
        /// </summary>
        internal static ATCallCenterQueueEndCause QueueEndCauseToATCallCenterQueueEndCause(QueueEndCause a_cause)
        {
            switch (a_cause)
            {
                case QueueEndCause.CanceledByCaller:
                    return ATCallCenterQueueEndCause.CanceledByCaller;

                case QueueEndCause.Error:
                    return ATCallCenterQueueEndCause.Error;

                case QueueEndCause.NormalClearing:
                    return ATCallCenterQueueEndCause.NormalClearing;

                case QueueEndCause.Timeout:
                    return ATCallCenterQueueEndCause.Timeout;

                case QueueEndCause.TimeoutNoAgent:
                    return ATCallCenterQueueEndCause.TimeoutNoAgent;

                case QueueEndCause.Transferred:
                    return ATCallCenterQueueEndCause.Transferred;
                
                case QueueEndCause.Redirected:
                    return ATCallCenterQueueEndCause.Redirected;

                case QueueEndCause.None:
                default:
                    return ATCallCenterQueueEndCause.None;
            }
        }

        /// <summary>
        /// isFailed matters only for NormalClearing. For example, NormalClearing with isFailed true
        /// gives Rejected, and with the default false gives NormalClearing. Every other cause
        /// ignores the flag.
        /// </summary>
        internal static ATCallCenterAgentEndCause AgentEndCauseToATCallCenterAgentEndCause(AgentEndCause a_cause, bool isFailed = false)
        {
            switch (a_cause)
            {
                case AgentEndCause.Error:
                    return ATCallCenterAgentEndCause.Error;

                case AgentEndCause.LoseRace:
                    return ATCallCenterAgentEndCause.LoseRace;

                case AgentEndCause.Rejected:
                    return ATCallCenterAgentEndCause.Rejected;

                case AgentEndCause.Success:
                    return ATCallCenterAgentEndCause.Success;

                case AgentEndCause.Timeout:
                    return ATCallCenterAgentEndCause.Timeout;
                
                case AgentEndCause.OriginatorCancel:
                    return ATCallCenterAgentEndCause.OriginatorCancel;
                
                case AgentEndCause.NormalClearing:
                    return isFailed ? ATCallCenterAgentEndCause.Rejected : ATCallCenterAgentEndCause.NormalClearing;

                case AgentEndCause.None:
                default:
                    return ATCallCenterAgentEndCause.None;
            }
        }

        /// <summary>
        /// Only the two business-time types have a counterpart; anything else yields
        /// PostActionType.Unknown.
        /// </summary>
        internal static PostActionType ATCallCenterForwardingTimeTypeToPostActionType(ATCallCenterForwardingTimeType a_timeType)
        {
            switch (a_timeType)
            {
                case ATCallCenterForwardingTimeType.OutsideBusiness:            
                    return PostActionType.OutsideBusiness;
                
                case ATCallCenterForwardingTimeType.InsideBusiness:
                    return PostActionType.InsideBusiness;
                
                default:
                    return PostActionType.Unknown;
            }
        }

        /// <summary>
        /// Unlisted causes fall back to Standard, so an unknown cause looks the same as an explicit
        /// Standard.
        /// </summary>
        internal static AgentChangeStateCause ATCallCenterAgentChangeStateCauseToAgentChangeStateCause(ATCallCenterAgentChangeStateCause a_cause)
        {
            switch (a_cause)
            {
                case ATCallCenterAgentChangeStateCause.Standard:
                    return AgentChangeStateCause.Standard;

                case ATCallCenterAgentChangeStateCause.AutoBreakRollback:
                    return AgentChangeStateCause.AutoBreakRollback;

                case ATCallCenterAgentChangeStateCause.AutoBreak:
                    return AgentChangeStateCause.AutoBreak;
                
                case ATCallCenterAgentChangeStateCause.NoAnyDeviceLine:
                    return AgentChangeStateCause.NoAnyDeviceLine;
                
                default:
                    return AgentChangeStateCause.Standard;
            }
        }

        /// <summary>
        /// A plain numeric cast with no range check, so it relies on PostProcessingTime and
        /// WrapupMode sharing the same underlying values; an undefined number passes through
        /// unchanged.
        /// </summary>
        internal static WrapupMode PostProcessingTimeToWrapupMode(PostProcessingTime a_ppt)
        {
            return (WrapupMode)a_ppt;
        }

        /// <summary>
        /// Copies JobId, Success and ErrorMsg into a new API event-args object.
        /// </summary>
        internal static ATCallCenterResultEventArgs CCResultEventArgsToATCCResultEventArgs(CCResultEventArgs a_evt)
        {
            return new ATCallCenterResultEventArgs(a_evt.JobId, a_evt.Success, a_evt.ErrorMsg);
        }

        #endregion

        /// <summary>
        /// Reads a boolean setting; a missing or unreadable value counts as false.
        /// </summary>
        public static bool GetBool(IDictionary<string, string> a_values, string a_key)
        {
            bool value;
            // The chain short-circuits left to right. A null dictionary, a missing key, or text
            // that bool.TryParse rejects all yield false before value is read. bool.TryParse
            // ignores case, so "TRUE" counts as true.
            return a_values != null && a_values.TryGetValue(a_key, out string text) && bool.TryParse(text, out value) && value;
        }

        /// <summary>
        /// Serializes every entry as key=value and joins the entries with ';'. For example, {a:1,
        /// b:2} gives "a=1;b=2", with order following the dictionary's enumeration order. Nothing
        /// is escaped here; AddDBExtension does that beforehand.
        /// </summary>
        public static bool TryGetStringFromDictionary(
            System.Collections.Concurrent.ConcurrentDictionary<string, string> a_dictionary,
            out string a_string, 
            out string a_errorMessage)
        {
            a_string = null;
            a_errorMessage = "";
            try
            {
                // This guard is what keeps the seedless Aggregate below from running on an empty
                // sequence; a_string stays null on this path.
                if (a_dictionary == null || a_dictionary.IsEmpty == true)
                {
                    a_errorMessage = "'a_dictionary' may not be null or empty!";
                    return false;
                }
                a_string = a_dictionary.Select(x => { return x.Key + "=" + x.Value; }).Aggregate((s1, s2) => { return s1 + ";" + s2; });
                return true;
            }
            catch (Exception ex)
            {
                a_errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses "k=v;k=v" into a new dictionary. Empty segments are dropped, and each remaining
        /// segment must split on '=' into exactly two parts. For example, "a=1;;b=2" gives {a:1,
        /// b:2}, and "a=" gives a:"" with an empty value. "a", "a=1=2" and the duplicate "a=1;a=2"
        /// all fail. On failure a_dictionary may already hold the pairs read before the bad
        /// segment.
        /// </summary>
        public static bool TryGetDictionaryFromString(string a_keyValueString, 
            out System.Collections.Concurrent.ConcurrentDictionary<string, string> a_dictionary, 
            out string a_errorMessage)
        {
            a_dictionary = null;
            a_errorMessage = "";
            try
            {
                if (string.IsNullOrEmpty(a_keyValueString) == false)
                {
                    foreach (string s in a_keyValueString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] pair = s.Split(new[] { '=' });
                        if (pair.Count() == 2)
                        {
                            // The dictionary is created lazily on the first valid pair, so it
                            // stays null if no pair is read.
                            if (a_dictionary == null)
                                a_dictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
                            if (a_dictionary.TryAdd(pair[0], pair[1]) == false)
                            {
                                a_errorMessage = "Invalid 'a_keyValueString':" + a_keyValueString;
                                return false;
                            }
                        }
                        else
                        {
                            a_errorMessage = "Invalid 'a_keyValueString':" + a_keyValueString;
                            return false;
                        }
                    }

                    // Also reached by input made only of separators such as ";;". That input has
                    // no segments, so the method returns true while a_dictionary is still null.
                    return true;
                }
                else
                {
                    a_errorMessage = "'a_keyValueString' may not be null or empty!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                a_errorMessage = ex.Message;
                return false;
            }
        }

        
        /// <summary>
        /// Maps System.DayOfWeek to the service's own day enum by name; the default branch is hit
        /// only by an undefined numeric day, which becomes Friday.
        /// </summary>
        internal static Srv.DayOfWeek SystemDayOfWeekToCCDayOfWeek(System.DayOfWeek a_day)
        {
            switch (a_day)
            {
                case System.DayOfWeek.Friday:
                    return Srv.DayOfWeek.Friday;
                
                case System.DayOfWeek.Monday:
                    return Srv.DayOfWeek.Monday;
                
                case System.DayOfWeek.Saturday:
                    return Srv.DayOfWeek.Saturday;
                
                case System.DayOfWeek.Sunday:
                    return Srv.DayOfWeek.Sunday;
                
                case System.DayOfWeek.Thursday:
                    return Srv.DayOfWeek.Thursday;
                
                case System.DayOfWeek.Tuesday:
                    return Srv.DayOfWeek.Tuesday;
                
                case System.DayOfWeek.Wednesday:
                    return Srv.DayOfWeek.Wednesday;
                
                default:
                    return Srv.DayOfWeek.Friday;
            }
        }

        /// <summary>
        /// Returns "" for a blank key, a blank extension string, or a key that is absent. A
        /// malformed extension string makes it throw InvalidOperationException carrying the
        /// parser's message.
        /// </summary>
        public static string GetDBExtension(string a_key, string a_extensions)
        {
            if (string.IsNullOrWhiteSpace(a_key)) return "";
            if (string.IsNullOrWhiteSpace(a_extensions)) return "";
            System.Collections.Concurrent.ConcurrentDictionary<string, string> extensionValues;
            string errorMessage;
            bool success = CALBEREL.Atlas.CallCenter.CCHelper.TryGetDictionaryFromString(a_extensions, out extensionValues, out errorMessage);
            if (success == false) throw new InvalidOperationException(errorMessage);
            string s;
            extensionValues.TryGetValue(a_key, out s);
            if (s == null) return "";
            // Undoes the escaping written by AddDBExtension, and the marker text must match it
            // exactly. Unescaping runs after parsing, so a restored ';' or '=' cannot disturb the
            // split.
            s = s.Replace("XXXU+0003BXXX", ";");
            s = s.Replace("XXXU+003DXXX", "=");
            return s;
        }

        /// <summary>
        /// Escapes ';' and '=' in the value, parses the existing string (or starts empty if it is
        /// blank), and sets or replaces the key. It then serializes the result again. For example,
        /// ("a=1", "b", "x;y") gives "a=1;b=x" + marker + "y". Keys are not escaped, so a key must
        /// not contain ';' or '=' if the string is to be parsed again.
        /// </summary>
        public static string AddDBExtension(string a_extensions, string a_key, string a_value)
        {
            if (a_extensions == null) a_extensions = "";
            if (string.IsNullOrWhiteSpace(a_key)) return a_extensions;
            if (a_value == null) a_value = "";
            a_value = a_value.Replace(";", "XXXU+0003BXXX");
            a_value = a_value.Replace("=", "XXXU+003DXXX");
            System.Collections.Concurrent.ConcurrentDictionary<string, string> extensionValues;
            string errorMessage = "";
            if (string.IsNullOrWhiteSpace(a_extensions))
                extensionValues = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            else {
                bool success = CALBEREL.Atlas.CallCenter.CCHelper.TryGetDictionaryFromString(a_extensions, out extensionValues, out errorMessage);
                if (success == false) throw new InvalidOperationException(errorMessage);
            }
            // AddOrUpdate returns the value now stored. Both factories return a_value, so the
            // check below only throws if some other value ended up stored.
            string s = extensionValues.AddOrUpdate(a_key, (key) => a_value, (key, value) => a_value);
            if (s.Equals(a_value) == false) throw new InvalidOperationException();
            errorMessage = "";
            string all;
            bool success2 = CALBEREL.Atlas.CallCenter.CCHelper.TryGetStringFromDictionary(extensionValues, out all, out errorMessage);
            if (success2 == false) throw new InvalidOperationException(errorMessage);
            if (all == null) return "";
            return all;
        }
        /// <summary>
        /// Resamples audio to 8000 Hz, 8-bit, mono WAV. Data that XCCHelper.FileMaybeWAV accepts is
        /// read as WAV, and everything else is read as MP3. inData is replaced only after a full
        /// write to the output stream, so any exception leaves the original bytes to be returned.
        /// </summary>
        public static byte[] Convert2wav(byte[] a_data, string a_name)
        {
            byte[] inData = a_data;

            if (XCCHelper.FileMaybeWAV(inData))
            {
                try
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(inData))
                    using (NAudio.Wave.WaveFileReader wavReader = new NAudio.Wave.WaveFileReader(ms))
                    {
                        var wavFormatSource = wavReader.WaveFormat;

                        // WAV data already in the target format skips resampling and is returned
                        // byte for byte.
                        if (wavFormatSource.SampleRate != 8000 || wavFormatSource.BitsPerSample != 8 || wavFormatSource.Channels != 1)
                        {
                            Log.Module.INFO(() => { return string.Format("Trying to convert from wav {0}{1}{2} to wav 8000.8.1-{3}", wavFormatSource.SampleRate, wavFormatSource.BitsPerSample, wavFormatSource.Channels, a_name); }, ATLogLevel.DEBUG);
                            NAudio.Wave.WaveFormat wavFormatTarget = new NAudio.Wave.WaveFormat(8000, 8, 1);

                            // MediaFoundationResampler converts the sample rate, bit depth and
                            // channel count in one pass; it depends on Windows Media Foundation
                            // being available.
                            using (NAudio.Wave.MediaFoundationResampler conversionStream = new NAudio.Wave.MediaFoundationResampler(wavReader, wavFormatTarget))
                            {
                                using (System.IO.MemoryStream msOut = new System.IO.MemoryStream())
                                {
                                    // Drains the resampler to its end and writes the WAV header
                                    // plus all sample data into msOut.
                                    NAudio.Wave.WaveFileWriter.WriteWavFileToStream(msOut, conversionStream);
                                    inData = msOut.ToArray();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(() => { return "Failed to convert sound bitrate " + a_name + " - " + ex.Message; }, ATLogLevel.WARNING);
                }
            }
            else
            {
                // The MP3 path runs whether or not FileMaybeMP3 accepts the header; a failed check
                // only adds a log warning before decoding is attempted.
                if (!XCCHelper.FileMaybeMP3(inData))
                    Log.Module.WARNING(() => { return "Trying to convert from mp3 (with unknown header) to wav " + a_name; }, ATLogLevel.INFO);
                try
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(inData))
                    using (NAudio.Wave.Mp3FileReader mp3Reader = new NAudio.Wave.Mp3FileReader(ms))
                    {
                        NAudio.Wave.WaveFormat wavFormatTarget = new NAudio.Wave.WaveFormat(8000, 8, 1);
                        using (NAudio.Wave.MediaFoundationResampler conversionStream = new NAudio.Wave.MediaFoundationResampler(mp3Reader, wavFormatTarget))
                        {
                            using (System.IO.MemoryStream msOut = new System.IO.MemoryStream())
                            {
                                NAudio.Wave.WaveFileWriter.WriteWavFileToStream(msOut, conversionStream);
                                inData = msOut.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A decode failure, for example on data that is neither WAV nor MP3, is logged
                    // at warning level, and the caller receives the unconverted input.
                    Log.Module.ERROR(() => { return "Failed to convert sound from mp3 to wav " + a_name + " - " + ex.Message; }, ATLogLevel.WARNING);
                }
            }

            // Returns the converted bytes, or the original array when no conversion was needed or
            // the conversion failed.
            return inData;
        }

        #endregion
    }
}
