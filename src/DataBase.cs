/*
 * Keeps the server's shared state in static fields: registered users read from a fixed-record
 * binary file, per-user score files, a keyword list, the table of running user threads, and the
 * current game. Init must run first, under SyncObject, to fill Users, the id-to-name map, the
 * score table and the keywords; the queries and Enqueue methods read these afterwards. Each
 * Enqueue method, under SyncObject, writes a payload into every chat thread and then switches that
 * thread's ServerAction. ServerGameData holds one game's players, votes and progress and gets
 * active users and names through DataBase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Base;

namespace Server
{
    /// <summary>
    /// Every member is static, so the gate thread, the user threads and ServerGameData all share
    /// one copy of this state.
    /// </summary>
    public class DataBase
    {
        #region  Fields
        #region  Common
        /// <summary>
        /// Locked by Init, the Enqueue methods, ResetAllUserScores and the thread start and remove
        /// methods; the query methods take no lock and read whatever state is current when they are
        /// called.
        /// </summary>
        public static object SyncObject = new();
        /// <summary>
        /// Init maps this id to ServerUserName in UserId_UserName but adds no Users entry, so
        /// GetUserNameById resolves it while GetUserIdByUserName and TryAuthenticateUser do not
        /// find the server name.
        /// </summary>
        public static long ServerUserId = 10000;
        public static string ServerUserName = "[Server]";
        #endregion
        #region  Persistent Data
        /// <summary>
        /// Keyed by user name with the default case-sensitive comparer; filled by LoadUsersTable,
        /// written out by SaveUsersTable.
        /// </summary>
        private static Dictionary<string, RegisteredUser> Users = new();
        #endregion
        #region  Non-Persistent Data
        /// <summary>
        /// Keyed by user id, so an id can hold at most one thread of either kind, since Add throws
        /// on a duplicate key; its key set is what the query methods treat as the active users.
        /// </summary>
        private static Dictionary<long, UserThread> UserThreads = new();
        /// <summary>
        /// A lazy LINQ view rather than a copy: each foreach re-filters the current UserThreads
        /// values by runtime type, so threads added or removed later are seen without rebuilding
        /// it.
        /// </summary>
        private static IEnumerable<ServerChatThread> ChatThreads = UserThreads.Values.OfType<ServerChatThread>();
        private static IEnumerable<SpeedThread> SpeedThreads = UserThreads.Values.OfType<SpeedThread>();
        /// <summary>
        /// Reverse of Users plus the server entry; it is built once in Init, so users added to
        /// Users afterwards have no entry here.
        /// </summary>
        private static Dictionary<long, string> UserId_UserName = new();
        /// <summary>
        /// Only the keys are used; every value added is an empty string.
        /// </summary>
        private static Dictionary<string, string> Keywords = new();
        public static ServerGameData GameData = new();

        /// <summary>
        /// One score object per registered user, mirrored on disk in a User{id}.txt file;
        /// EnqueueGameSummaryData and ResetAllUserScores update memory and file together.
        /// </summary>
        public static Dictionary<long, UserFileContent> UserFileTable = new Dictionary<long, UserFileContent>();

        #endregion
        #endregion

        public static void Init()
        {
            lock (SyncObject) // locked as DataBase class
            {
                LoadUsersTable(); // fills Users: UserName=>RegisteredUser
                // Users must be loaded first, since this map, the score files and the score table
                // all derive from it; duplicate user ids in the file make ToDictionary throw, and
                // a registered user with id 10000 makes the next Add throw.
                UserId_UserName = Users.ToDictionary(x => x.Value.UserId, x => x.Key);
                UserId_UserName.Add(ServerUserId, ServerUserName); // add the server himself

                // Missing score files are created before loading, because LoadUserFile opens with
                // FileMode.Open and would throw on a missing file.
                ForEachUserCreateAInitialUserFile(false);
                ForEachUserLoadUserFile();
                LoadKeywordsFromFile();

            }
        }

        /// <summary>
        /// Adds each trimmed line of 3 to 32 characters once and logs every rejected line with its
        /// 1-based number. Reading stops at end of file or at the first empty line, so lines after
        /// a blank line are never read.
        /// </summary>
        public static void LoadKeywordsFromFile()
        {
            using FileStream fileStream = new FileStream(FileSystem.DataDirRelative("Keywords_DE.txt"), FileMode.Open, FileAccess.Read);
            using StreamReader streamReader = new StreamReader(fileStream);
            string line;
            int nr = 0;
            // The emptiness test runs before Trim, so a whitespace-only line does not stop the
            // loop; it trims to "" and is dropped by the length check.
            while (!String.IsNullOrEmpty(line = streamReader.ReadLine()))
            {
                line = line.Trim();
                nr++;
                // Compared after Trim, so " abc" and "abc" count as the same keyword; the first
                // occurrence is kept and later ones are only logged.
                if (Keywords.ContainsKey(line))
                {
                    Logger.Log($"LineNr {nr}. Keyword already added: {line}.");
                    continue;
                }
                // Both bounds are inclusive: 3 and 32 characters are kept, 2 and 33 are skipped.
                if (line.Length < 3)
                {
                    Logger.Log($"LineNr {nr}. Keyword is too short: {line}.");
                    continue;
                }
                if (line.Length > 32)
                {
                    Logger.Log($"LineNr {nr}. Keyword is too long: {line}.");
                    continue;
                }

                Keywords.Add(line, "");
            }

            Logger.Log($"Found {Keywords.Count} unique keywords.");
        }
        /// <summary>
        /// Writes the keyword dictionary keys to the file.
        /// </summary>
        public static void SaveKeywordsToFile()
        {
            using FileStream fileStream = new FileStream(FileSystem.SourceDataDirRelative("Keywords_DE.txt"), FileMode.Create);
            using StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8);
            // One key per line in dictionary enumeration order; FileMode.Create truncates any
            // existing file first. The path comes from SourceDataDirRelative, while
            // LoadKeywordsFromFile reads through DataDirRelative.
            foreach (var item in Keywords)
                streamWriter.WriteLine(item.Key);
        }

        /// <summary>
        /// Write the all users into the RegisteredUsers.txt file.
        /// </summary>
        public static void SaveUsersTable()
        {
            using FileStream fileStream = new FileStream(FileSystem.SourceDataDirRelative("RegisteredUsers.txt"), FileMode.Create);
            using BinaryWriter binaryWriter = new BinaryWriter(fileStream, Encoding.UTF8);

            Users.Add("AAA", new RegisteredUser { UserName = "AAA", UserId = 10001, HashedPassword = Encryptor.Instance.Encrypt("1111") });
            Users.Add("BBB", new RegisteredUser { UserName = "BBB", UserId = 10002, HashedPassword = Encryptor.Instance.Encrypt("2222") });
            Users.Add("CCC", new RegisteredUser { UserName = "CCC", UserId = 10003, HashedPassword = Encryptor.Instance.Encrypt("3333") });
            Users.Add("DDD", new RegisteredUser { UserName = "DDD", UserId = 10004, HashedPassword = Encryptor.Instance.Encrypt("4444") });
            Users.Add("EEE", new RegisteredUser { UserName = "EEE", UserId = 10005, HashedPassword = Encryptor.Instance.Encrypt("5555") });
            Users.Add("FFF", new RegisteredUser { UserName = "FFF", UserId = 10006, HashedPassword = Encryptor.Instance.Encrypt("6666") });
            Users.Add("GGG", new RegisteredUser { UserName = "GGG", UserId = 10007, HashedPassword = Encryptor.Instance.Encrypt("7777") });
            Users.Add("HHH", new RegisteredUser { UserName = "HHH", UserId = 10008, HashedPassword = Encryptor.Instance.Encrypt("8888") });
            Users.Add("Member09", new RegisteredUser { UserName = "Member09", UserId = 10009, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member10", new RegisteredUser { UserName = "Member10", UserId = 10010, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member11", new RegisteredUser { UserName = "Member11", UserId = 10011, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member12", new RegisteredUser { UserName = "Member12", UserId = 10012, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member13", new RegisteredUser { UserName = "Member13", UserId = 10013, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member14", new RegisteredUser { UserName = "Member14", UserId = 10014, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member15", new RegisteredUser { UserName = "Member15", UserId = 10015, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member16", new RegisteredUser { UserName = "Member16", UserId = 10016, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member17", new RegisteredUser { UserName = "Member17", UserId = 10017, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member18", new RegisteredUser { UserName = "Member18", UserId = 10018, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member19", new RegisteredUser { UserName = "Member19", UserId = 10019, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member20", new RegisteredUser { UserName = "Member20", UserId = 10020, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member21", new RegisteredUser { UserName = "Member21", UserId = 10021, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member22", new RegisteredUser { UserName = "Member22", UserId = 10022, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member23", new RegisteredUser { UserName = "Member23", UserId = 10023, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member24", new RegisteredUser { UserName = "Member24", UserId = 10024, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member25", new RegisteredUser { UserName = "Member25", UserId = 10025, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member26", new RegisteredUser { UserName = "Member26", UserId = 10026, HashedPassword = Encryptor.Instance.Encrypt("0000") });
            Users.Add("Member27", new RegisteredUser { UserName = "Member27", UserId = 10027, HashedPassword = Encryptor.Instance.Encrypt("0000") });

            // Each user becomes a fixed 200-byte record of name padded to 64 bytes, an 8-byte
            // Int64 id and hash padded to 128 bytes, matching the divisor in LoadUsersTable.
            // WriteStringBlock does not truncate, so a name over 32 UTF-16 units or a hash over 64
            // would lengthen its record and shift every later record on load.
            foreach (RegisteredUser user in Users.Values)
            {
                WriteStringBlock(binaryWriter, user.UserName, 64);
                binaryWriter.Write(user.UserId);
                WriteStringBlock(binaryWriter, user.HashedPassword, 128);
            }
            Logger.Log($"Saved {Users.Count} users to the RegisteredUsers file.");
            // one line consists of 64 byte username (32 chars) + 8 byte user id + 128 byte password (64 chars): 200 bytes in sum
        }

        /// <summary>
        /// Write for each user in the user table its matching user file into the data directory.
        /// Each user file contains one integer value: the actual player's score.
        /// </summary>
        public static void ForEachUserCreateAInitialUserFile(bool hardReset = false)
        {
            foreach (var item in Users)
            {
                // For id 10001 the file is User10001.txt; despite the extension, its content is
                // binary.
                string filePath = FileSystem.DataDirRelative($"User{item.Value.UserId}.txt");
                // The non-short-circuit | evaluates File.Exists even when hardReset is set; a
                // missing file or hardReset writes score 0, and otherwise an existing file keeps
                // its score.
                if (!File.Exists(filePath) | hardReset)
                    SaveUserFile(filePath, 0);
            }
        }
        /// <summary>
        /// FileMode.Create truncates, and the score is written as 4 raw little-endian bytes, so
        /// each user file is exactly 4 bytes; the UTF8 argument only matters for string writes, of
        /// which there are none.
        /// </summary>
        public static void SaveUserFile(string path, int newScore)
        {
            using FileStream fileStream = new FileStream(path, FileMode.Create);
            using BinaryWriter binaryWriter = new BinaryWriter(fileStream, Encoding.UTF8);

            binaryWriter.Write(newScore);
        }
        /// <summary>
        /// Read for each user in the user table its matching user file in the data directory.
        /// Each user file contains one integer value: the actual player's score.
        /// </summary>
        public static void ForEachUserLoadUserFile()
        {
            foreach (var user in Users)
            {
                string filePath = FileSystem.DataDirRelative("User" + user.Value.UserId + ".txt");
                UserFileContent content = LoadUserFile(filePath);
                // Add throws if the id is already present, so this works only on an empty table,
                // as in Init.
                UserFileTable.Add(user.Value.UserId, content);
            }
        }
        /// <summary>
        /// Reads only the first 4 bytes as an Int32 and ignores the rest; a missing file throws
        /// FileNotFoundException and a file shorter than 4 bytes throws EndOfStreamException.
        /// </summary>
        public static UserFileContent LoadUserFile(string path)
        {
            UserFileContent content = new();
            using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            using BinaryReader binaryReader = new BinaryReader(fileStream, Encoding.UTF8);
            content.Score = binaryReader.ReadInt32();
            return content;
        }
        /// <summary>
        /// This method loads the Users from Disk.
        /// </summary>
        private static void LoadUsersTable()
        {
            using FileStream fileStream = new FileStream(FileSystem.DataDirRelative("RegisteredUsers.txt"), FileMode.Open, FileAccess.Read);
            using BinaryReader binaryReader = new BinaryReader(fileStream, Encoding.UTF8);
            // Integer division by the 200-byte record size: a 5400-byte file gives 27 records, and
            // a 5450-byte file also gives 27, leaving the trailing 50 bytes unread.
            int totalLines = (int)(fileStream.Length / 200);
            for (int i = 0; i < totalLines; i++)
            {
                // one line consists of 64 byte username (32 chars) + 8 byte user id + 128 byte password (64 chars): 200 bytes in sum
                string userName = ReadStringBlock(binaryReader, 64);
                // Read between the two string blocks, in the order SaveUsersTable writes them.
                long userId = binaryReader.ReadInt64();
                string hashPassword = ReadStringBlock(binaryReader, 128);
                // Add throws on a duplicate name in the file, which aborts Init.
                Users.Add(userName, new RegisteredUser { UserId = userId, UserName = userName, HashedPassword = hashPassword });
            }
            Logger.Log($"Loaded {totalLines} users from the RegisteredUsers file.");
        }

        /// <summary>
        /// Writes the given text into the stream with a fixed number of bytes. If text length is less than 
        /// byte count, then the remaining bytes will be filled with the unicode character "\0".
        /// </summary>
        private static void WriteStringBlock(BinaryWriter binaryWriter, string text, int byteCount)
        {
            int i = 0;
            // Encoding.Unicode is UTF-16 little-endian, 2 bytes per character outside surrogate
            // pairs: "AAA" gives 6 bytes, so with byteCount 64 the loop appends 58 zero bytes.
            // When the text bytes reach or exceed byteCount, nothing is padded and the block is
            // longer than byteCount.
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            binaryWriter.Write(bytes);
            i = bytes.Length;
            for (; i < byteCount; i++)
                binaryWriter.Write((byte)'\0');
        }
        /// <summary>
        /// Reverses WriteStringBlock: decodes the bytes as UTF-16 and keeps the text before the
        /// first U+0000, which is what each pair of zero padding bytes decodes to. Near the end of
        /// the stream ReadBytes can return fewer bytes, and a text holding its own U+0000 is cut
        /// there.
        /// </summary>
        private static string ReadStringBlock(BinaryReader binaryReader, int byteCount)
        {
            byte[] bytes = binaryReader.ReadBytes(byteCount);
            string result = Encoding.Unicode.GetString(bytes);
            int index = result.IndexOf('\0');
            if (index >= 0)
                result = result.Substring(0, index); // cut rest
            return result;
        }

        #region  Query Methods
        /// <summary>
        /// Active means a thread of either kind is registered under the id.
        /// </summary>
        public static bool IsUserActive(long userId)
        {
            return UserThreads.ContainsKey(userId);
        }
        public static IEnumerable<string> GetActiveUserNames()
        {
            // Lazily enumerated, so UserThreads is read when the caller iterates, not when the
            // method is called; a change to UserThreads during iteration makes the enumerator
            // throw InvalidOperationException, and an id without a name entry throws
            // KeyNotFoundException.
            foreach (var item in UserThreads)
                yield return UserId_UserName[item.Key];
        }
        public static string GetUserNameById(long userId)
        {
            // Throws KeyNotFoundException for unknown ids; ServerUserId resolves to
            // ServerUserName.
            return UserId_UserName[userId];
        }
        public static long GetUserIdByUserName(string userName)
        {
            // Throws KeyNotFoundException for names not in Users, including ServerUserName.
            return Users[userName].UserId;
        }
        public static IEnumerable<long> GetActiveUserIds()
        {
            // Also lazy; ServerGameData.Start copies the sequence into PlayerIds with AddRange.
            foreach (var item in UserThreads.Keys)
                yield return item;
        }
        public static int GetActiveUserCount()
        {
            // Counts threads of both kinds, so speed threads also count toward the CanStart
            // limits.
            return UserThreads.Count;
        }
        /// <summary>
        /// Success is reported through a nonzero userId: the hash must equal the stored string
        /// exactly, and an unknown name or wrong hash leaves userId 0. An account stored with id 0
        /// would also return false even with a matching hash.
        /// </summary>
        public static bool TryAuthenticateUser(string userName, string hashedPassword, out long userId)
        {
            userId = 0;
            if (Users.TryGetValue(userName, out RegisteredUser user))
                if (hashedPassword == user.HashedPassword)
                    userId = user.UserId;
            return userId != 0;
        }
        #region Data sending methods (called by server gate thread)
        public static void EnqueueChatMessageFrom(long userId, string timestamp, string chatMessage)
        {
            lock (SyncObject) // prevent concurrent data exchange with user threads
            {
                // Each thread gets its own ChatMessage object; Owner is resolved from the sender
                // id, which throws KeyNotFoundException for an id missing from UserId_UserName,
                // while ServerUserId is present.
                foreach (ServerChatThread item in ChatThreads)
                    item.ChatMessageQueue.Enqueue(new ChatMessage() { Timestamp = timestamp, Owner = UserId_UserName[userId], Text = chatMessage });
            }
        }
        /// <summary>
        /// Is called inside the gate thread as a result of receiving a client start network game command.
        /// Purpose is to distribute this command to every client.
        /// </summary>
        public static void EnqueueGameStartData(int playerCount, int movingPlayerIndex, int progress, string searchWord, long imposterPlayerId)
        {
            lock (SyncObject)
            {
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    // ServerAction is set to Idle while the payload fields are overwritten and
                    // switched to GameStart only afterwards, so the action names the new payload
                    // only once every field is written; the other Enqueue methods follow the same
                    // pattern.
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        userThread.GameStartData.PlayerCount = playerCount;
                        userThread.GameStartData.MovingPlayerIndex = movingPlayerIndex;
                        userThread.GameStartData.Progress = progress;
                        // Every thread receives the same search word; only the thread whose UserId
                        // equals imposterPlayerId gets 1 here, all others 0.
                        userThread.GameStartData.IsThisClientTheImposter = userThread.UserId == imposterPlayerId ? (byte)1 : (byte)0;
                        userThread.GameStartData.SearchWord = searchWord;
                    }
                    userThread.ServerAction = ServerActionHelper.GameStart;
                }
            }
        }
        /// <summary>
        /// Broadcasts the updated progress plus the index and keyword of the last player to every
        /// chat thread.
        /// </summary>
        public static void EnqueueGameWordData(int newProgress, int lastPlayerIndex, string lastPlayerKeyword)
        {
            lock (SyncObject)
            {
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        userThread.GameWordData.NewProgress = newProgress;
                        userThread.GameWordData.RelatedPlayerIndex = lastPlayerIndex;
                        userThread.GameWordData.Keyword = lastPlayerKeyword;
                    }
                    userThread.ServerAction = ServerActionHelper.GameWord;

                }
            }
        }
        /// <summary>
        /// Broadcasts the updated progress and the charged player's index to every chat thread.
        /// </summary>
        public static void EnqueueGameChargeData(int newProgress, int lastVotedPlayerIndex)
        {
            lock (SyncObject)
            {
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        userThread.GameChargeData.NewProgress = newProgress;
                        userThread.GameChargeData.ChargedPlayerIndex = lastVotedPlayerIndex;
                    }
                    userThread.ServerAction = ServerActionHelper.GameCharge;
                }
            }
        }
        public static void EnqueueGameSummaryData(int newProgress, byte endResult, long imposterPlayerId)
        {
            lock (SyncObject)
            {
                // Iterates over all chat threads, not over ServerGameData.PlayerIds, so the payoff
                // check below runs for every connected chat user.
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        userThread.GameSummaryData.NewProgress = newProgress;
                        userThread.GameSummaryData.EndResult = endResult;

                        bool isImposter = userThread.UserId == imposterPlayerId;
                        int payoff = 0;
                        // With endResult 2 only the imposter earns 1, with endResult 1 every other
                        // thread earns 1, and with 3 nobody earns. For four chat threads where the
                        // insiders win, three threads get Payoff 1 and Score plus 1, and the
                        // imposter gets 0.
                        if (isImposter && endResult == 2) // imposter wins reward
                            payoff = 1;
                        else if (!isImposter && endResult == 1) // insiders win reward
                            payoff = 1;

                        if (payoff != 0) // credit user's score in file and memory
                        {
                            // Memory and the score file are updated together, so the file already
                            // holds the new score before the thread sees GameSummary; the lookup
                            // throws KeyNotFoundException for a thread whose id has no score
                            // entry.
                            UserFileTable[userThread.UserId].Score += payoff;
                            SaveUserFile(FileSystem.DataDirRelative("User" + userThread.UserId + ".txt"),
                                UserFileTable[userThread.UserId].Score);
                        }

                        userThread.GameSummaryData.Payoff = payoff;
                        // Score carries the running total after crediting, not just this game's
                        // payoff.
                        userThread.GameSummaryData.Score = UserFileTable[userThread.UserId].Score;
                    }
                    userThread.ServerAction = ServerActionHelper.GameSummary;
                }
            }
        }
        public static void EnqueueMatchData()
        {
            lock (SyncObject)
            {
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        // Only the outgoing payload score is zeroed; UserFileTable and the score
                        // files stay unchanged.
                        userThread.MatchStartData.Score = 0;
                    }
                    userThread.ServerAction = ServerActionHelper.MatchStart;
                }
            }
        }
        public static void EnqueueTechnicalIssueData(int technicalIssueInfo)
        {
            lock (SyncObject)
            {
                foreach (ServerChatThread userThread in ChatThreads)
                {
                    userThread.ServerAction = ServerActionHelper.Idle;
                    {
                        // The info value is passed through unchanged to every chat thread.
                        userThread.TechnicalIssueData.Info = technicalIssueInfo;
                    }
                    userThread.ServerAction = ServerActionHelper.TechnicalIssue;
                }
            }
        }
        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Called by user threads which terminate.
        /// </summary>
        /// <param name="userId"></param>
        public static void RemoveUserThreadForUser(long userId)
        {
            lock (SyncObject)
            {
                // A missing id does nothing, so a second call for the same user only skips the
                // logging.
                if (UserThreads.ContainsKey(userId))
                {
                    UserThreads.Remove(userId);
                    Logger.Log("The UserThread terminated and got removed from the UserThreads table.");
                    Logger.Log($"The UserTable now has a size of {UserThreads.Count}.");
                }
            }
        }
        /// <summary>
        /// Called by the gate thread by decelaring a special user thread, which implements a social chat.
        /// </summary>
        public static void StartChatThread(long userId, StreamContext streamContext)
        {
            lock (SyncObject)
            {
                ServerChatThread serverChatThread = new ServerChatThread();
                serverChatThread.UserId = userId;
                serverChatThread.StreamContext = streamContext;
                serverChatThread.Thread.Name = "user" + userId; // change to see the name in the threads panel
                // The thread starts before Add, but SyncObject is still held, so any
                // SyncObject-locked method the new thread calls waits until it is in UserThreads.
                // userId must not already be in UserThreads, because Add throws ArgumentException
                // on a duplicate.
                serverChatThread.Thread.Start();
                UserThreads.Add(userId, serverChatThread);
                Logger.Log($"A Chat-UserThread started and was added to the UserThread table. Requesting user is {userId}.");
                Logger.Log($"The UserTable now has a size of {UserThreads.Count}.");
            }
        }
        public static void StartSpeedThread(long userId, StreamContext streamContext)
        {
            // Same order as StartChatThread; since both kinds share the UserThreads key, one id
            // cannot hold a chat thread and a speed thread at once.
            lock (SyncObject)
            {
                SpeedThread speedThread = new SpeedThread();
                speedThread.UserId = userId;
                speedThread.StreamContext = streamContext;
                speedThread.Thread.Name = "speed" + userId; // change to see the name in the threads panel
                speedThread.Thread.Start();
                UserThreads.Add(userId, speedThread);
                Logger.Log($"A Speed-UserThread started and was added to the UserThread table. Requesting user is {userId}.");
                Logger.Log($"The UserTable now has a size of {UserThreads.Count}.");
            }
        }
        /// <summary>
        /// Copies all keys into a list on each call and picks one uniformly, as Next(Count) returns
        /// 0 to Count-1; with no keywords Next(0) returns 0 and indexing the empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRandomSearchWord() => Keywords.Keys.ToList()[Random.Shared.Next(Keywords.Count)];

        public static void ResetAllUserScores()
        {
            lock (SyncObject)
            {
                // hardReset true rewrites every registered user's file with 0; the cached objects
                // are then zeroed in place, so existing references to them also see 0.
                ForEachUserCreateAInitialUserFile(true);
                foreach (UserFileContent content in UserFileTable.Values)
                    content.Score = 0;
            }
        }

        #endregion
    }
    

    /// <summary>
    /// This and the payload classes below are overwritten in place by the DataBase Enqueue methods
    /// while the owning thread's ServerAction is Idle.
    /// </summary>
    public class GameStartData
    {
        public int PlayerCount;
        public int MovingPlayerIndex;
        public int Progress;
        public byte IsThisClientTheImposter; // 0 for false, everything else for true
        public string SearchWord;
    }
    public class GameWordData
    {
        public int NewProgress;
        public int RelatedPlayerIndex;
        public string Keyword;
    }
    public class GameChargeData
    {
        public int NewProgress;
        public int ChargedPlayerIndex;
    }
    public class GameSummaryData
    {
        public int NewProgress;
        public byte EndResult; // 1 for insiders win, 2 for imposter wins, 3 for draw
        /// <summary>
        /// 0 or 1, as computed in EnqueueGameSummaryData.
        /// </summary>
        public int Payoff;
        public int Score;
    }
    public class MatchStartData
    {
        public int Score;
    }
    public class TechnicalIssueData
    {
        public int Info;
    }
    /// <summary>
    /// Start fills it from the active users, IncrementProgress advances turns, ChargeList collects
    /// one voted index per player, CalculateResult tallies the votes and sets EndResult, and Reset
    /// clears it all.
    /// </summary>
    public class ServerGameData
    {
        #region Constants
        /// <summary>
        /// Inclusive bounds for CanStart: 3 to 6 active users.
        /// </summary>
        public const int MinimumPlayerCount = 3;
        public const int MaximumPlayerCount = 6;
        #endregion
        /// <summary>
        /// A player index is a position in this list; ChargeList, MovingPlayerIndex and
        /// ImposterPlayerIndex all refer to these positions.
        /// </summary>
        public List<long> PlayerIds = new();
        /// <summary>
        /// One entry per player index, set to -1 by Start; CalculateResult uses each entry as an
        /// index into the tally, so every entry must be a valid player index by then, since -1
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public List<int> ChargeList = new();
        public string SearchWord = "";
        /// <summary>
        /// Counts turns across all rounds; IsFinalCharge derives the round from it.
        /// </summary>
        public int Progress = 0;
        public int MovingPlayerIndex = 0;
        public int ImposterPlayerIndex = 0;
        public bool IsStarted = false;
        public byte EndResult = 0;

        /// <summary>
        /// Throws ArgumentOutOfRangeException while PlayerIds is empty, for example after Reset.
        /// </summary>
        public long ImposterPlayerId => PlayerIds[ImposterPlayerIndex];
        public bool CanStart()
        {
            // Counts threads of every kind at the time of the call; Start reads the ids again, so
            // the player list reflects the users active at that later moment.
            int activeUserCount = DataBase.GetActiveUserCount();
            if (activeUserCount < MinimumPlayerCount)
                return false;
            if (activeUserCount > MaximumPlayerCount)
                return false;
            return true;
        }
        public void Reset()
        {
            PlayerIds.Clear();
            ChargeList.Clear();
            Progress = 0;
            MovingPlayerIndex = 0;
            SearchWord = "";
            ImposterPlayerIndex = 0;
            IsStarted = false;
            EndResult = 0;
        }
        public void Start()
        {
            Logger.Log("Start a game");
            // setup players list
            IEnumerable<long> userIdQuery = DataBase.GetActiveUserIds(); // since this method has been caled, there is no other thread which changes the list of user ids and only this one thread uses them.
            // A snapshot copy in UserThreads enumeration order, so later joins or leaves do not
            // change the player list of a running game.
            PlayerIds.Clear();
            PlayerIds.AddRange(userIdQuery);

            // setup charge list
            ChargeList.Clear();
            // Four players give [-1, -1, -1, -1].
            for (int i = 0; i < PlayerCount; i++)
                ChargeList.Add(-1);

            // setup game data
            Progress = 0; // zero-based
            // Both indices are drawn independently from 0 to PlayerCount-1, so the first mover can
            // be the imposter; with zero players Next(0) returns 0.
            MovingPlayerIndex = Random.Shared.Next(PlayerCount); // random
            ImposterPlayerIndex = Random.Shared.Next(PlayerCount); // random
            // Throws when no keywords were loaded.
            SearchWord = DataBase.GetRandomSearchWord();
            EndResult = 0;
            IsStarted = true;

            Logger.Log("PlayerIds: " + string.Join(",", PlayerIds));
            Logger.Log($"Progress: {Progress}");
            Logger.Log($"MovingPlayerIndex: {MovingPlayerIndex}");
            Logger.Log($"ImposterPlayerIndex: {ImposterPlayerIndex}");
            Logger.Log("SearchWord: " + SearchWord);
            Logger.Log($"IsStarted: {IsStarted}");
        }
        public int PlayerCount => PlayerIds.Count;
        public void IncrementProgress()
        {
            Progress++;
            // Wraps around: with 4 players index 3 moves to 0, while Progress keeps growing so
            // that Progress / PlayerCount gives the round; with PlayerCount 0 the modulo throws
            // DivideByZeroException.
            MovingPlayerIndex = (MovingPlayerIndex + 1) % PlayerCount;
        }
        /// <summary>
        /// Returns the player index of the given player name.
        /// </summary>
        /// <param name="playerName"></param>
        public int GetPlayerIndexByName(string playerName)
        {
            // The name is resolved through Users first, so an unregistered name throws
            // KeyNotFoundException there, while a registered name outside this game reaches the
            // InvalidOperationException.
            long userId = DataBase.GetUserIdByUserName(playerName);
            int playerIndex = PlayerIds.IndexOf(userId);
            if (playerIndex < 0)
                throw new InvalidOperationException("The player name is not found.");
            return playerIndex;
        }
        /// <summary>
        /// Returns the player index of the given user id.
        /// </summary>
        /// <param name="userId"></param>
        public int GetPlayerIndexByUserId(long userId)
        {
            int playerIndex = PlayerIds.IndexOf(userId);
            if (playerIndex < 0)
                throw new InvalidOperationException("The user id is not found.");
            return playerIndex;
        }
        public bool IsFinalCharge()
        {
            // Integer division gives the zero-based round: with 4 players, Progress 16 to 19 is
            // round 4 and returns true, and 20 gives round 5 and false, since the test is
            // equality.
            int round = Progress / PlayerCount;
            bool isLastRound = round == 4; // because round is zero-based: voting round of the 5th and final round
            return isLastRound;
        }
        public string CalculateResult()
        {
            string result = LD.VotingResult + ": ";

            // calculate the sorted voting result list
            List<int> votingResultList = new();
            for (int i = 0; i < PlayerCount; i++) // prepare list with enough entries
                votingResultList.Add(0);
            // With 4 players, ChargeList [2, 2, 0, 2] gives votingResultList [1, 0, 3, 0].
            for (int i = 0; i < ChargeList.Count; i++)
            {
                int chargedPlayerIndex = ChargeList[i];
                votingResultList[chargedPlayerIndex]++;
            }

            // calculate who is the most rated
            int imposterVotes = votingResultList[ImposterPlayerIndex];
            // In that example, with the imposter at index 2, imposterVotes is 3 and the best other
            // count is 1, so EndResult becomes 1; equal counts give 3. With PlayerCount 1 the
            // filtered sequence is empty and Max throws InvalidOperationException.
            int bestOtherVotes = votingResultList.Where((p, i) => i != ImposterPlayerIndex).Max();
            if (imposterVotes > bestOtherVotes)
                EndResult = 1;
            else if (imposterVotes < bestOtherVotes)
                EndResult = 2;
            else
                EndResult = 3;

            // who got how much votes?
            string votingResult = string.Join(" ",
                votingResultList.Select((int votes, int playerIndex) =>
                $"{GetUserNameByPlayerIndex(playerIndex)}={votes}")) + ". ";
            // Appends name=votes pairs in player index order, separated by spaces.
            result += votingResult;

            string imposterPlayerName = GetUserNameByPlayerIndex(ImposterPlayerIndex);
            result += $"{ LD.TheImposterIs} {imposterPlayerName}. ";
            result += $"{ LD.TheSearchWordWas} {SearchWord}. ";
            // EndResult was just set to 1, 2 or 3, so exactly one outcome text is appended.
            if (EndResult == 1)
                result += $"{ LD.InsidersWin}";
            else if (EndResult == 2)
                result += $"{ LD.ImposterWins}";
            else if (EndResult == 3)
                result += $"{ LD.ItsADraw}";


            return result;
        }
        private string GetUserNameByPlayerIndex(int playerIndex)
        {
            // Resolves through UserId_UserName, so a player id missing from that map throws
            // KeyNotFoundException.
            return DataBase.GetUserNameById(PlayerIds[playerIndex]);
        }
    }

}
