using System;
using System.Text.RegularExpressions;

namespace DALVIRO
{
    class ErrorList
    {
        /// <summary>
        /// Checking whether the reply from iLO reports success
        /// </summary>
        /// <param name="reply">Reply from iLO</param>
        /// <returns>false when the reply holds ERROR or a RIBCL STATUS other than 0x0000, else true</returns>
        public bool CheckError(String reply)
        {
            if (reply.Contains("ERROR"))
            {
                return false;
            }
            foreach (Match status in Regex.Matches(reply, "STATUS=\"0x([0-9A-Fa-f]+)\""))
            {
                if (Convert.ToInt32(status.Groups[1].Value, 16) != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
