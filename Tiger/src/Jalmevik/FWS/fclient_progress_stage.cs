/*
 * Eleven stages, listed in the order an fclient request moves through them, from start to finish.
 */
namespace Jalmevik.FWS
{
	/// <summary>
	/// fclient 请求的进度阶段
	/// </summary>
	public enum fclient_progress_stage
	{
		start,
		req_head,
		req_body,
		req_body_encode,
		req_send,
		res_recv,
		res_head,
		res_body,
		res_body_read,
		res_body_decode,
		finish
	}
}
