using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Demo UI에서 Setting 버튼을 눌러서 나오는 Dialog를 관리한다.
/// </summary>
public class SettingControl : MonoBehaviour
{
	private NetworkManager _manager;

	public RectTransform settingDialog;

	// 입력받는 값들
	public InputField channelCount;
	public InputField mtuSize;
	public InputField pingInterval;
	public InputField disconnectTimeout;

	private void Awake()
	{
		_manager = FindObjectOfType<NetworkManager>();
	}

	/// <summary>
	/// Setting Dialog를 여는 버튼
	/// </summary>
	public void OnOpen()
	{
		settingDialog.gameObject.SetActive(true);
		// The fields are refilled from the manager on each open, so values left unapplied are
		// dropped.
		channelCount.text = _manager.ChannelCount.ToString();
		mtuSize.text = _manager.MTU.ToString();
		pingInterval.text = _manager.PingInterval.ToString();
		disconnectTimeout.text = _manager.DisconenctTimeout.ToString();
	}

	/// <summary>
	/// Setting Dialog를 닫는 버튼
	/// </summary>
	public void OnClose()
	{
		settingDialog.gameObject.SetActive(false);
	}

	/// <summary>
	/// Setting 값을 적용하는 버튼
	/// </summary>
	public void OnApply()
	{
		// short.Parse and int.Parse throw on empty or non-numeric text and on values beyond the
		// type's range, and the dialog then stays open.
		_manager.ChannelCount = short.Parse(channelCount.text);
		_manager.MTU = short.Parse(mtuSize.text);
		_manager.PingInterval = int.Parse(pingInterval.text);
		_manager.DisconenctTimeout = int.Parse(disconnectTimeout.text);

		settingDialog.gameObject.SetActive(false);
	}
}
