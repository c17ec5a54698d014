/*
 * Runs a speed test on a new user's connection before chat is allowed. It reads numbered
 * SpeedUpSparks, checks that they arrive in order from 0, and answers each with a SpeedDownSpark
 * that echoes its SparkSize. The client's final spark carries the verdict and timing figures,
 * which are logged. When the verdict passes, the same stream context is passed to
 * DataBase.StartChatThread after this thread's entry is removed; after an exception or a failed
 * verdict, no chat thread starts.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Base;

namespace Server;

public class SpeedThread : UserThread
{
    /// <summary>
    /// Set only from the final spark; stays false when the loop ends by exception.
    /// </summary>
    private bool CheckPassed;
    
    public SpeedThread()
    {
        Thread = new Thread(SpeedThreadFunction);
    }
    
    private void SpeedThreadFunction()
    {
        SpeedUpSpark fromClient = new SpeedUpSpark();
        StreamContext streamContext = StreamContext;
        streamContext.ZeroOutBuffers();

        try
        {
            Logger.Log("Begin SpeedThreadFunction");

            int downSparkNumber = 0;
            int sparkCounter = 0;

            bool running = true;
            while (running)
            {
                streamContext.Read(ref fromClient);
                if (fromClient.Number != sparkCounter)
                {
                    // An out-of-order number, for example 3 when 2 was expected, ends the test
                    // through the catch and leaves CheckPassed false.
                    throw new InvalidOperationException($"Expected {sparkCounter} but got {fromClient.Number}.");
                }

                sparkCounter++;

                SpeedDownSpark speedDownSpark = new SpeedDownSpark();
                // downSparkNumber and sparkCounter both start at 0 and rise once per cycle, so
                // each reply's Number equals the number just received.
                speedDownSpark.Number = downSparkNumber;
                speedDownSpark.SparkSize = fromClient.SparkSize;

                if (fromClient.IsFinal != 0)
                {
                    running = false;

                    CheckPassed = fromClient.CheckPassed == 1;
                    // Set before finally calls Dispose; when true, the same context is then given
                    // to StartChatThread below.
                    streamContext.PreventDisposal = CheckPassed;
                        
                    Logger.Log($"CheckPassed: {CheckPassed}");
                        
                    Logger.Log(NetworkMetricCalculator.GetSummary(fromClient.DeltaTicks, fromClient.Number, fromClient.SparkSize));
                }
                    
                // The final spark also gets a reply before the loop exits.
                streamContext.Write(speedDownSpark);

                downSparkNumber++;
            }
        }
        catch (Exception e)
        {
            AnalyzeResult analyzeResult = ExceptionAnalyzer.Analyze(e);
            if (analyzeResult.SocketErrorCode == SocketError.ConnectionReset)
            {
                Logger.Log("The SpeedThread ended due to an accepted IOException. Possible cause: The client app may have been closed.");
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
            Logger.Log("End SpeedThreadFunction");
            DataBase.RemoveUserThreadForUser(UserId);
        }

        if (CheckPassed)
        {
            Logger.Log("Start ChatThread because speed was good.");
            // Placed after finally, so RemoveUserThreadForUser has already run for this user
            // before the chat thread starts.
            DataBase.StartChatThread(UserId, streamContext);
        }
    }
}
