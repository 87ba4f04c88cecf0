/*
 * Phone states with explicit integer codes; NotConnected is -1, Free is 0.
 */
using System.Web.Script.Serialization;

namespace norsaRen.Sip
{
	internal enum PhoneStatus {
		NotConnected = -1,
		Free = 0,
		RingingIn = 1,
		ConversationIs = 2,
		RingingOut = 3,
		Authorization = 4
	}
}
