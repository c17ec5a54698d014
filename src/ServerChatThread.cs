/*
 * Drives one logged-in user's chat connection in a strict request–response loop: every Tau
 * milliseconds it builds a ChatDownSpark, writes it and reads one ChatUpSpark back. The down
 * packet carries the active user count and names, at most one queued ChatMessage, and the pending
 * ServerAction with its matching data object, after which ServerAction is set back to Idle so the
 * action goes out in one cycle. The up packet may carry a chat line and a client action (start
 * game, start match, keyword, charge), which are applied to DataBase.GameData and handed to the
 * DataBase.Enqueue methods. In this class, shared state is touched only inside locks on
 * DataBase.SyncObject, while the network write and read happen outside them. When the loop ends,
 * by disconnect or exception, the context is disposed and the user's thread entry is removed.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Base;

namespace Server;

using System.Collections.Generic;

/// <summary>
/// The constructor only creates the thread and does not start it; UserId and StreamContext must be
/// set before ChatThreadFunction runs, since it reads both.
/// </summary>
public class ServerChatThread : UserThread
{
    public byte ServerAction; // 0 = nothing, 1 = GameStart data, 2 = GameWord data, 3 = Chargedata, 4 = GameSummary data, 5 = New Match, 6 = TechnicalIssue
    /// <summary>
    /// Only one message is dequeued per cycle, so five queued messages take at least five cycles,
    /// about 1.25 s, to reach the client.
    /// </summary>
    public Queue<ChatMessage> ChatMessageQueue = new Queue<ChatMessage>();
    /// <summary>
    /// Sleep in milliseconds at the start of each cycle; the cycle also waits for the client's
    /// reply, so the real period is Tau plus the round trip.
    /// </summary>
    public const int Tau = 250;
    
    /// <summary>
    /// Payloads for the ServerAction codes; each is copied into the down packet only when
    /// ServerAction holds its matching code.
    /// </summary>
    public GameStartData GameStartData = new();
    public GameWordData GameWordData = new();
    public GameChargeData GameChargeData = new();
    public GameSummaryData GameSummaryData = new();
    public MatchStartData MatchStartData = new();
    public TechnicalIssueData TechnicalIssueData = new();
    
    public ServerChatThread()
    {
        Thread = new Thread(ChatThreadFunction);
    }
    
    private void ChatThreadFunction()
    {
        // Taken once into a local so the finally block disposes the context this thread started
        // with.
        StreamContext streamContext = StreamContext;
        try
        {
            Logger.Log("Begin UserThreadFunction");
            
            bool running = true;
            while (running)
            {
                // Sleeping before the lock, not inside it, leaves DataBase.SyncObject free for
                // other threads during the wait.
                Thread.Sleep(Tau);
                
                ChatDownSpark chatDownSpark = new ChatDownSpark();

                // Count, names, queue and ServerAction are read under one lock, so the packet
                // reflects a single moment.
                lock (DataBase.SyncObject)
                {
                    chatDownSpark.ActiveUserCount = DataBase.GetActiveUserCount();
                    chatDownSpark.FillGameMaxUserNames( DataBase.GetActiveUserNames() );

                    // There is a limited amount of space in the TCP pipe. One message each 250ms is fine. 
                    if (ChatMessageQueue.Count > 0)
                    { 
                        ChatMessage chatMessage = ChatMessageQueue.Dequeue();
                        chatDownSpark.ChatMessage_Owner = chatMessage.Owner;
                        chatDownSpark.ChatMessage_Text = chatMessage.Text;
                        chatDownSpark.ChatMessage_Timestamp = chatMessage.Timestamp;
                    }
                    else
                    {
                        // Empty strings mark a cycle with no chat message.
                        chatDownSpark.ChatMessage_Timestamp = "";
                        chatDownSpark.ChatMessage_Owner = "";
                        chatDownSpark.ChatMessage_Text = "";
                    }

                    // If digits back to back, for example Logger.Log($"{ServerAction}{ServerAction}{ServerAction}")
                    // the client will be confused and throw an exception. String building would remove this problem,
                    // but this should be prevented by design.
                    if (ServerAction == ServerActionHelper.Idle)
                    {
                        chatDownSpark.ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.GameStart)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.GameStart_PlayerCount = GameStartData.PlayerCount;
                        chatDownSpark.GameStart_MovingPlayerIndex = GameStartData.MovingPlayerIndex;
                        chatDownSpark.GameStart_Progress = GameStartData.Progress;
                        chatDownSpark.GameStart_IsThisClientTheImposter = GameStartData.IsThisClientTheImposter;
                        chatDownSpark.GameStart_SearchWord = GameStartData.SearchWord;
                        // Setting ServerAction back to Idle after copying means this start data is
                        // sent in one cycle only; the other branches do the same.
                        ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.GameWord)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.GameWord_NewProgress = GameWordData.NewProgress;
                        chatDownSpark.GameWord_RelatedPlayerIndex = GameWordData.RelatedPlayerIndex;
                        chatDownSpark.GameWord_Keyword = GameWordData.Keyword;
                        ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.GameCharge)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.GameCharge_NewProgress = GameChargeData.NewProgress;
                        chatDownSpark.GameCharge_ChargedPlayerIndex = GameChargeData.ChargedPlayerIndex;
                        ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.GameSummary)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.GameSummary_NewProgress = GameSummaryData.NewProgress;
                        chatDownSpark.GameSummary_EndResult = GameSummaryData.EndResult;
                        chatDownSpark.GameSummary_Payoff = GameSummaryData.Payoff;
                        chatDownSpark.GameSummary_Score = GameSummaryData.Score;
                        ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.MatchStart)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.MatchStart_Score = MatchStartData.Score;
                        ServerAction = ServerActionHelper.Idle;
                    }
                    else if (ServerAction == ServerActionHelper.TechnicalIssue)
                    {
                        chatDownSpark.ServerAction = ServerAction;
                        chatDownSpark.TechnicalIssue_Code = TechnicalIssueData.Info;
                        ServerAction = ServerActionHelper.Idle;
                    }
                }

                // The write and read happen outside the lock, so waiting on this client does not
                // hold DataBase.SyncObject.
                streamContext.Write(chatDownSpark);
                
                ChatUpSpark chatUpSpark = new ChatUpSpark();
                // Blocks until the client's reply arrives; the loop sends exactly one down packet
                // per up packet.
                streamContext.Read(ref chatUpSpark);
                    
                if (chatUpSpark.ActiveState == ActiveStateHelper.Disconnect)
                {
                    // The rest of this cycle still runs, so a chat line or action sent with the
                    // disconnect is still applied.
                    running = false;
                }
                
                lock (DataBase.SyncObject) // the game state is shared by all chat threads
                {
                    // Check if active-user-count # has changed
                    if (DataBase.GameData.IsStarted && DataBase.GameData.PlayerCount != chatDownSpark.ActiveUserCount)
                    {
                        // Compares the game's PlayerCount with the count sent earlier in this
                        // cycle; for example, a started 4-player game with 3 active users is reset
                        // here.
                        DataBase.GameData.Reset();
                    
                        DataBase.EnqueueTechnicalIssueData(TechnicalIssues.UserCountChange);
                    
                        Logger.Log("Enqueued a TechnicalIssue data.");
                    }

                    if (chatUpSpark.ContainsChatMessage)
                    {
                        // The timestamp is the server's local time as hours and minutes, for
                        // example 14:05, taken when the message arrives.
                        DataBase.EnqueueChatMessageFrom(UserId, DateTime.Now.ToString("HH:mm"),
                            chatUpSpark.ChatMessage_Text);
                    }
                
                    if (chatUpSpark.ClientAction == ClientChatThreadActionHelper.GameStart)
                    {
                        // Reset runs before CanStart, so any running game is discarded even when
                        // the new one cannot start.
                        DataBase.GameData.Reset();
                        if (DataBase.GameData.CanStart())
                        {
                            DataBase.GameData.Start();
                            // The announcement is sent under DataBase.ServerUserId, not under the
                            // requesting user.
                            DataBase.EnqueueChatMessageFrom(DataBase.ServerUserId, DateTime.Now.ToString("HH:mm"),
                                LD.NewGameStarts);
                            DataBase.EnqueueGameStartData(DataBase.GameData.PlayerCount, DataBase.GameData.MovingPlayerIndex,
                                DataBase.GameData.Progress, DataBase.GameData.SearchWord, DataBase.GameData.ImposterPlayerId);
                        } 
                        else
                        {
                            Logger.Log($"Can not start a game.");
                        }
                    }
                    else if (chatUpSpark.ClientAction == ClientChatThreadActionHelper.MatchStart)
                    {
                        // Unlike GameStart, this path clears scores but does not reset GameData.
                        DataBase.ResetAllUserScores();
                        Logger.Log($"All user files were reset. Setting back the score.");
                    
                        DataBase.EnqueueChatMessageFrom(UserId, DateTime.Now.ToString("HH:mm"),
                            LD.ANewMatchStarts);
                    
                        /* Notify the other clients that a new match starts with 0 points,
                         * otherwise these clients would show old scores for a short time.
                         */
                        DataBase.EnqueueMatchData();
                    }
                    else if (chatUpSpark.ClientAction == ClientChatThreadActionHelper.GameWord) // Got a new KeyWord from a player
                    {
                        Logger.Log($"Got a new word from a client");
                        DataBase.EnqueueChatMessageFrom(UserId, DateTime.Now.ToString("HH:mm"),
                            $"{LD.MyKeywordIs} {chatUpSpark.ClientWord_KeyWord}");
                        // Captured before IncrementProgress so the keyword is credited to the
                        // player who just moved, while the progress sent is the value after the
                        // increment.
                        int relPlayerIndex = DataBase.GameData.MovingPlayerIndex;
                        DataBase.GameData.IncrementProgress();
                        DataBase.EnqueueGameWordData(DataBase.GameData.Progress, relPlayerIndex,
                            chatUpSpark.ClientWord_KeyWord);
                    }
                    else if (chatUpSpark.ClientAction == ClientChatThreadActionHelper.GameCharge) // Got a charge from a player
                    {
                    
                        // The accused player is looked up by the name in the packet, and the
                        // accusing player by this thread's UserId.
                        int chargedPlayerIndex = DataBase.GameData.GetPlayerIndexByName(chatUpSpark.ClientCharge_UserName);
                        int chargePlayerIndex = DataBase.GameData.GetPlayerIndexByUserId(UserId);
                        // ChargeList is indexed by the charging player and holds whom they
                        // accused; for example, player 1 charging player 3 stores ChargeList[1] =
                        // 3.
                        DataBase.GameData.ChargeList[chargePlayerIndex] = chargedPlayerIndex;
                        DataBase.GameData.IncrementProgress();
                        int newProgress = DataBase.GameData.Progress;
                        // IsFinalCharge is checked after the increment, so the charge just
                        // recorded counts toward it.
                        if (!DataBase.GameData.IsFinalCharge()) 
                        {
                            Logger.Log($"Got a charge from a client");
                            DataBase.EnqueueChatMessageFrom(UserId, DateTime.Now.ToString("HH:mm"),
                                $"{LD.MyChargeIs} {chatUpSpark.ClientCharge_UserName}");
                            DataBase.EnqueueGameChargeData(newProgress, chargedPlayerIndex);
                        }
                        else // is final charge
                        {
                            Logger.Log("Got FINAL charge from a client");
                            // On the final charge, no per-charge chat line or charge data is
                            // enqueued; the result message and summary take their place.
                            string msg = DataBase.GameData.CalculateResult();
                            DataBase.EnqueueChatMessageFrom(DataBase.ServerUserId, DateTime.Now.ToString("HH:mm"), msg);
                            DataBase.EnqueueGameSummaryData(newProgress, DataBase.GameData.EndResult, DataBase.GameData.ImposterPlayerId);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            AnalyzeResult analyzeResult = ExceptionAnalyzer.Analyze(e);
            // A connection reset is logged as an expected end, such as the client closing; any
            // other exception logs the analyzer text.
            if (analyzeResult.SocketErrorCode == SocketError.ConnectionReset)
            {
                Logger.Log("The UserThread ended due to an accepted IOException. Possible cause: The client app may have been closed.");
            }
            else
            {
                Logger.Log(analyzeResult.Text);
            }
        }
        finally
        {
            streamContext.Dispose();
            streamContext.PreventDisposal = false;
            Logger.Log("End UserThreadFunction");
            // Runs after disposal on every exit path, so the user's thread entry is removed
            // however the loop ended.
            DataBase.RemoveUserThreadForUser(UserId);
        }
    }
}
