/*
 * Declares callbacks that receive a client or radio notify event mask plus a result object.
 */
using UwbControl;
using UwbInterface;
using UwbComplianceInterface;

namespace UwbClientManager
{	public delegate void ThreadFunctionDoneHandler(UWB_CLIENT_NOTIFY_EVENT eventMask, object res);
	public delegate void RadioThreadFunctionDoneHandler(UWB_RADIO_NOTIFY_EVENT eventMask, object res);
};
