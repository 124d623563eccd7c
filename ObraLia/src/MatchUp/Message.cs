using System;

using UnityEngine;

//=======================================================================
namespace MatchUp {
	public class Message {
		public Command	command;
		public string	payload;

		
		//CONSTRUCTOR----------------------------------
		public Message(Command command, string payload) {
			this.command	= command;
			this.payload	= payload;
		}


		// This version of the parseQuoted will error print - wasn't always doing that and we had nulls sneaking in
		public static String ParseQuoted (string text, int startPos, ref int endPos) {
			// startPos points at the opening quote, so reading starts one character after it.
			startPos++;
			int searchPos = startPos;
 
			// A quote preceded by a backslash is escaped, so the search continues past it.
			do {
				endPos    = text.IndexOf('\"', searchPos);
				searchPos = endPos + 1;

				if (endPos == -1) {
					Debug.LogError("Match Up: Failed parsing match data string. Found open quote with no closing quote: " + text);
					// On failure endPos is left at -1.
					return "";
				}
				
			}
			while (text[endPos - 1] == '\\');
 
			string final = text.Substring(startPos, endPos - startPos).Replace("\\\"", "\"");
			// endPos ends one past the closing quote; for "ab\"c", from 0 the result is ab"c and
			// endPos is 7.
			endPos = endPos + 1;
 
			return final;
		}
	}
}
