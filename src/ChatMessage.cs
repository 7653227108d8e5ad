/*
 * One chat line: the sender, the text, and a byte that marks it public or private.
 */
using UnityEngine;

public class ChatMessage  {

		public byte Whois {get;set;}
	public string Sender { get; set;}
	public string Message{ get; set;}

}
