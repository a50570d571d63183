/*
 * Describes one modem command, its expected replies, a retry count defaulting to 10 and a timeout
 * defaulting to 200. Answers lists the success replies first, then the error replies.
 */
using System.Linq;

namespace EldeRix.Serial.CSD
{
    public class ModemCommand
    {
        public string SendCommand { get; }

        public string[] SuccessAnswer { get; }

        public string[] ErrorAnswer { get; }

        public int RepeatCount { get; }

        public int Timeout { get; }

        public string[] Answers { get; }

        public ModemCommand(string command, string[] success, string[] error, int repeatCnt = 10, int timeout = 200)
        {
            SendCommand = command;
            SuccessAnswer = success;
            ErrorAnswer = error;
            Answers = success.Concat(error).ToArray();
            RepeatCount = repeatCnt;
            Timeout = timeout;
        }

        /// <summary>
        /// An Answers index is a success when it is below SuccessAnswer.Length: with two success
        /// and one error reply, 1 is success and 2 is not.
        /// </summary>
        public bool IsSuccessAnswer(int answerNum)
        {
            if (answerNum >= SuccessAnswer.Length)
                return false;
            return true;
        }
    }
}
