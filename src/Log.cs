/*
 * Keeps running win, loss and draw tallies for characters and stages in shared static
 * dictionaries, writes them out as a plain-text report, and prints colored lines to the console.
 * Each registration updates two tallies at once, one keyed by a detailed code and one by a reduced
 * code, so the detailed and summary views always add up to the same totals. All reads and writes
 * of the tallies go through a single lock, so registrations from several threads, a reset and a
 * dump never interleave. Each Log method sets a console color, writes one line and resets the
 * color so it does not bleed into later output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
 
namespace Server
{
    // Represents the data for characters in the data log.
    public class CharLogData
    {
        /// <summary>
        /// Counts of matches the character won, lost and drew; each registration adds 1 to exactly
        /// one of them.
        /// </summary>
        public int Win;
        public int Lose;
        public int Draw;

        public CharLogData(int win, int lose, int draw)
        {
            Win = win;
            Lose = lose;
            Draw = draw;
        }

        /// <summary>
        /// Total matches recorded for this key, since every registration increments exactly one
        /// counter.
        /// </summary>
        public int Uses()
        {
            return Win + Lose + Draw;
        }
    }

    // Represents the data for stages in the data log.
    public class StageLogData
    {
        /// <summary>
        /// Stage tallies have no loss counter: Win counts matches that had a winner, which the
        /// report calls decided matches.
        /// </summary>
        public int Win;
        public int Draw;

        public StageLogData(int win, int draw)
        {
            Win = win;
            Draw = draw;
        }

        /// <summary>
        /// Total matches played for this stage key.
        /// </summary>
        public int Uses()
        {
            return Win + Draw;
        }
    }

    /// <summary>
    /// Every method here reads or changes the dictionaries only while holding RegisterLock.
    /// </summary>
    public static class DataLog
    {
        /// <summary>
        /// Keyed by the full character code as received.
        /// </summary>
        public static Dictionary<string, CharLogData> CharacterUsePalette = new Dictionary<string, CharLogData>();
        /// <summary>
        /// Keyed by the code minus its first character, so codes that differ only in that character
        /// share one entry.
        /// </summary>
        public static Dictionary<string, CharLogData> CharacterUse = new Dictionary<string, CharLogData>();
        /// <summary>
        /// Keyed by mode prefix, stage code and player count, for example king_s1_4.
        /// </summary>
        public static Dictionary<string, StageLogData> StageUseVariant = new Dictionary<string, StageLogData>();
        /// <summary>
        /// Keyed by mode prefix and stage code only, for example king_s1.
        /// </summary>
        public static Dictionary<string, StageLogData> StageUse = new Dictionary<string, StageLogData>();

        private static readonly object RegisterLock = new object();

        /// <summary>
        /// Draw takes precedence over win: draw=true records a draw whatever win says, and
        /// win=false with draw=false records a loss.
        /// </summary>
        public static void RegisterCharacter(string code, bool win, bool draw)
        {
            // Tally the results.
            int registeredWin = 0;
            int registeredLose = 0;
            int registeredDraw = 0;
            if (draw)
            {
                registeredDraw = 1;
            }
            else if (win)
            {
                registeredWin = 1;
            }
            else
            {
                registeredLose = 1;
            }

            // Remove the leading character from the code.
            string normalCode = code.Remove(0, 1);

            // Both tallies are updated under one lock, so a concurrent dump never sees one updated
            // without the other.
            lock (RegisterLock)
            {
                // Add the current character to the character palette tally.
                if (DataLog.CharacterUsePalette.ContainsKey(code))
                {
                    DataLog.CharacterUsePalette[code].Win += registeredWin;
                    DataLog.CharacterUsePalette[code].Lose += registeredLose;
                    DataLog.CharacterUsePalette[code].Draw += registeredDraw;
                }
                else
                {
                    // The first time a key is seen, its entry is created already holding this
                    // match's result.
                    DataLog.CharacterUsePalette.Add(code, new CharLogData(registeredWin, registeredLose, registeredDraw));
                }

                // Add the current character to the character tally. It does not contain palette information.
                if (DataLog.CharacterUse.ContainsKey(normalCode))
                {
                    DataLog.CharacterUse[normalCode].Win += registeredWin;
                    DataLog.CharacterUse[normalCode].Lose += registeredLose;
                    DataLog.CharacterUse[normalCode].Draw += registeredDraw;
                }
                else
                {
                    DataLog.CharacterUse.Add(normalCode, new CharLogData(registeredWin, registeredLose, registeredDraw));
                }
            }
        }

        /// <summary>
        /// A stage result is only ever a draw or a decided match; there is no per-player loss here.
        /// </summary>
        public static void RegisterStage(int rules, string code, int room, bool draw)
        {
            // Tally the results.
            int registeredWin = 0;
            int registeredDraw = 0;
            if (draw)
            {
                registeredDraw = 1;
            }
            else
            {
                registeredWin = 1;
            }

            // Assign the code its game mode prefix.
            string mode = "";
            // Maps the rules value to a mode prefix; any value not listed falls to corrupt_, so
            // matches with unknown rules are still counted rather than dropped.
            switch (rules)
            {
                case 31:
                    mode = "paint_";
                    break;
                case 119:
                    mode = "dodge_";
                    break;
                case 203:
                    mode = "hyper_";
                    break;
                case 12:
                    mode = "king_";
                    break;
                case 60:
                    mode = "survival_";
                    break;
                case 251:
                    mode = "royale_";
                    break;
                default:
                    mode = "corrupt_";
                    break;
            }

            // The normal code does not contain rule or variant information.
            string normalCode = mode + code;

            // Create the code with variant information. The variant is determined by the amount of people in a room at the time. We will check how popular certain variants are.
            string variantCode = normalCode + "_" + room.ToString();

            // With rules 12, code s1 and room 4 the keys are king_s1 and king_s1_4, and both are
            // updated in this one locked section.
            lock (RegisterLock)
            {
                // Add the current stage to the stage variant tally.
                if (DataLog.StageUseVariant.ContainsKey(variantCode))
                {
                    DataLog.StageUseVariant[variantCode].Win += registeredWin;
                    DataLog.StageUseVariant[variantCode].Draw += registeredDraw;
                }
                else
                {
                    DataLog.StageUseVariant.Add(variantCode, new StageLogData(registeredWin, registeredDraw));
                }

                // Add the current stage to the stage tally. It does not contain variant information.
                if (DataLog.StageUse.ContainsKey(normalCode))
                {
                    DataLog.StageUse[normalCode].Win += registeredWin;
                    DataLog.StageUse[normalCode].Draw += registeredDraw;
                }
                else
                {
                    DataLog.StageUse.Add(normalCode, new StageLogData(registeredWin, registeredDraw));
                }
            }
        }

        // Reset the dictionaries, effectively deleting all registered data. This might be used to remove data from test matches.
        public static void Reset()
        {
            // Clears all four dictionaries under the lock so no registration lands between the
            // clears; the confirmation is printed while the lock is still held.
            lock (RegisterLock)
            {
                CharacterUse.Clear();
                CharacterUsePalette.Clear();

                StageUse.Clear();
                StageUseVariant.Clear();

                Log.CommandReact("Character/stage data has been cleared.");
            }
        }

        /// <summary>
        /// Writes the four tallies to filename as a text report, replacing any existing file.
        /// </summary>
        public static void DumpData(string filename)
        {
            // Holding the lock for the whole write stops registrations from changing the
            // dictionaries during enumeration, which would throw.
            lock (RegisterLock)
            {
                // Any failure, such as a bad path or missing write permission, is reported on the
                // console and swallowed, so callers never see an exception.
                try
                {
                    // Create or overwrite a file to save the text into.
                    using (StreamWriter writer = new StreamWriter(filename))
                    {
                        writer.WriteLine("PB DATA");

                        writer.WriteLine();
                        writer.WriteLine("CHARACTER DATA:");
                        // Each line gives the key, its total uses, then the individual counters;
                        // entries appear in dictionary enumeration order, not sorted.
                        foreach (string charCode in DataLog.CharacterUse.Keys)
                        {
                            writer.WriteLine("- {0} - {1} use(s), {2} win(s), {3} lose(s), {4} draw(s)", charCode, DataLog.CharacterUse[charCode].Uses(), DataLog.CharacterUse[charCode].Win, DataLog.CharacterUse[charCode].Lose, DataLog.CharacterUse[charCode].Draw);
                        }

                        writer.WriteLine();
                        writer.WriteLine("CHARACTER PALETTE DATA:");
                        foreach (string charCode in DataLog.CharacterUsePalette.Keys)
                        {
                            writer.WriteLine("- {0} - {1} use(s), {2} win(s), {3} lose(s), {4} draw(s)", charCode, DataLog.CharacterUsePalette[charCode].Uses(), DataLog.CharacterUsePalette[charCode].Win, DataLog.CharacterUsePalette[charCode].Lose, DataLog.CharacterUsePalette[charCode].Draw);
                        }

                        writer.WriteLine();
                        writer.WriteLine("STAGE DATA:");
                        foreach (string stageCode in DataLog.StageUse.Keys)
                        {
                            // Stage lines print the Win counter under the label decided matches.
                            writer.WriteLine("- {0} - {1} use(s), {2} decided matches, {3} draw(s)", stageCode, DataLog.StageUse[stageCode].Uses(), DataLog.StageUse[stageCode].Win, DataLog.StageUse[stageCode].Draw);
                        }

                        writer.WriteLine();
                        writer.WriteLine("STAGE VARIANT DATA:");
                        foreach (string stageCode in DataLog.StageUseVariant.Keys)
                        {
                            writer.WriteLine("- {0} - {1} use(s), {2} decided matches, {3} draw(s)", stageCode, DataLog.StageUseVariant[stageCode].Uses(), DataLog.StageUseVariant[stageCode].Win, DataLog.StageUseVariant[stageCode].Draw);
                        }
                        writer.Close();
                    }

                    Log.CommandReact(string.Format("Successfully saved the character/stage data to the file {0}.", filename));
                }
                catch (Exception e)
                {
                    Log.CommandReact(string.Format("Failed to save the character/stage data to the file {0}.\n{1}", filename, e.ToString()));
                }
            }
        }
    }

    // Writes colored messages to the console.
    public static class Log
    {
        /// <summary>
        /// Prints an empty line without touching the colors.
        /// </summary>
        public static void Blank()
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Writes in whatever color is current, then resets it.
        /// </summary>
        public static void Debug(object message)
        {
            // A null message throws NullReferenceException at ToString, as in every method of this
            // class.
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Packet(object message)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Chat(object message)
        {
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Info(object message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Info2(object message)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        /// <summary>
        /// Sets a background color as well as a foreground color; ResetColor clears both.
        /// </summary>
        public static void Info3(object message)
        {
            Console.BackgroundColor = ConsoleColor.DarkGreen;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Warn(object message)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        public static void Error(object message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        /// <summary>
        /// Cyan is used for replies to operator actions, such as the DataLog reset and dump
        /// confirmations.
        /// </summary>
        public static void CommandReact(object message)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }

        /// <summary>
        /// White on red, the most prominent style in this class.
        /// </summary>
        public static void Fatal(object message)
        {
            Console.BackgroundColor = ConsoleColor.Red;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message.ToString());
            Console.ResetColor();
        }
    }
}
