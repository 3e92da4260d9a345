/*
 * Keeps one shared QuizData and one Firebase client, both created on the first read of Instance,
 * and stores or checks a quiz under the database node named by its QuizCode. firebaseClient stays
 * null until Instance has been read once. CreateRoomInFireBase reports failure through
 * ProcessResult instead of throwing, while IsRoomExist and CheckIfKeyExists pass errors on to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Buzzer.Model;
using Firebase.Database;
using Firebase.Database.Query;

namespace Buzzer.Service
{
    public class QuizServiceProvider
    {
        private static QuizData _instance;
        public const string DateFormat = "yyyyMMddHHmmssfff";
        public const string LogDateFormat = "yyyy/MM/dd HH:mm:ss";
        public const string QuizStarted = "Started";
        public const string Stopped = "Stopped";
        public const string Resetted = "Reset";
        public const string GameKey = "game";
        public const string statusKey = "Status";
        public const string ParticipantKey = "Participants";
        public static FirebaseClient firebaseClient;

        public QuizServiceProvider()
        {
        }

        public static QuizData Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QuizData();
                     // The URL comes from BUZZER_DATABASE_URL, or the default when that variable
                     // is unset; the client is only built together with the first QuizData.
                     firebaseClient = new FirebaseClient(Environment.GetEnvironmentVariable("BUZZER_DATABASE_URL") ?? "https://quiz-rtdb.example/");
                }
                return _instance;
            }
        }

        public async Task<ProcessResult> CreateRoomInFireBase()
        {
            var result = new ProcessResult();
            try
            {
                // PostAsync adds the whole QuizData as a new child under the quiz-code node rather
                // than replacing the node.
                await firebaseClient
                  .Child(Instance.QuizCode)
                  .PostAsync(Instance, true);
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                // Only an inner message that contains CONNECTIONFAILURE, once spaces are removed
                // and it is upper-cased, gets a user message; any other failure returns Result
                // false with no Message set.
                if (ex.InnerException?.Message.Trim().Replace(" ","").ToUpperInvariant().Contains("CONNECTIONFAILURE") == true)
                {
                    result.Message = "Unable to connect. Please check your internet connection and try again.";
                }
            }
            return result;
            
        }
        public async Task<bool> IsRoomExist()
        {
            // A failed read is passed on to the caller, not reported as the room not existing.
            var game = await firebaseClient.Child(Instance.QuizCode).OnceSingleAsync<object>();
            // Any non-null value stored at the node counts as an existing room.
            return game != null;
        }
        public static async Task<bool> CheckIfKeyExists(string roomCode)
        {
            try
            {
                var data = await QuizServiceProvider.firebaseClient.Child(roomCode).OnceSingleAsync<Dictionary<string, object>>();
                // A node that is missing or has zero entries returns false.
                return data != null && data?.Count>0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                // A bare throw rethrows the same exception after logging, keeping its original
                // stack trace.
                throw;
            }
        }
    }

    
}
