/*
 * Parses one line of a patch list into an operation kind, a file-or-directory flag and a relative
 * path. It also maps the older full-word operation names onto the same enum.
 */
using System;
using System.Collections.Generic;

namespace PatchBotNS
{
    public class PatchOperation
    {
        public string RelativePath = "";
        public EPatchOp PatchOp = EPatchOp.ePatchOp_None;
        public bool IsFile = true;
        /// <summary>
        /// Maps the first op char to its operation. A char missing from this table is not an error:
        /// parseOperation sets ePatchOp_None for it.
        /// </summary>
        static Dictionary<char, EPatchOp> charToOpDictionary = new Dictionary<char, EPatchOp>()
        {
            { '+', EPatchOp.ePatchOp_New },
            { '-', EPatchOp.ePatchOp_Delete },
            { '~', EPatchOp.ePatchOp_Patch },
        };

        /// <summary>
        /// Expects the first space at index 2, so '+f dir/a b.txt' gives op '+f' and path 'dir/a
        /// b.txt', and later spaces stay in the path. Any other layout throws, as does a second
        /// char other than f or d.
        /// </summary>
        public PatchOperation(string a_inputString)
        {
            // The string is made up of:  two op chars, a space, and then the path
            if (a_inputString.IndexOf(" ") != 2)
            {
                throw new System.Exception("Could not construct PatchOperation!  Improperly formatted string, expected 2 op chars, a space, and then the path.  Input: " + a_inputString);
            }

            string operationString = a_inputString.Substring(0, 2);
            string relativePath = a_inputString.Substring(3, a_inputString.Length - 3);

            parseOperation(operationString);

            RelativePath = relativePath;
        }

        void parseOperation(string a_operationString)
        {
            string lowercaseOp = a_operationString.ToLower();
            if (lowercaseOp.Length != 2)
            {
                throw new System.Exception("parseOperation failed!  Length != 2.  Input: " + a_operationString);
            }

            // Custom logic for the first char, since the old patcher used the full words like "newfile"
            // which is obsolete with the two char op format
            if (charToOpDictionary.ContainsKey(a_operationString[0]))
            {
                PatchOp = charToOpDictionary[a_operationString[0]];
            }
            else
            {
                PatchOp = EPatchOp.ePatchOp_None;
            }

            // The second char is matched case-insensitively, so 'f' or 'F' marks a file and 'd' or
            // 'D' marks a directory.
            if (lowercaseOp[1] == 'f')
            {
                IsFile = true;
            }
            else if (lowercaseOp[1] == 'd')
            {
                IsFile = false;
            }
            else
            {
                throw new System.Exception("parseOperation failed! Second char is not accepted! Input: " + a_operationString);
            }
        }

        /// <summary>
        /// Looks up the full-word names case-insensitively. Only 'noop' yields ePatchOp_None, and
        /// an unknown word throws rather than falling back to it.
        /// </summary>
        static public EPatchOp PatchOpFromString(string a_patchOp)
        {
            string lowercaseOp = a_patchOp.ToLower();

            if (lowercaseOp == "newfile")
            {
                return EPatchOp.ePatchOp_New;
            }

            if (lowercaseOp == "deletefile")
            {
                return EPatchOp.ePatchOp_Delete;
            }

            if (lowercaseOp == "patchfile")
            {
                return EPatchOp.ePatchOp_Patch;
            }

            if (lowercaseOp == "noop")
            {
                return EPatchOp.ePatchOp_None;
            }

            throw new System.Exception("Trying to parse unknown patch op: " + a_patchOp);
        }
    }
}
