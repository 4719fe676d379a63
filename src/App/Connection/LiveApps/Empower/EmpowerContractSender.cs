/*
 * Sends one-way JSON-RPC notifications to the UI, with each public method mapping a contract to a
 * fixed method name. Send failures of the listed kinds are logged instead of thrown.
 */
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerContractSender
{
	private readonly JsonRpc _jsonRpc;

	public EmpowerContractSender(JsonRpc jsonRpc)
	{
		_jsonRpc = jsonRpc;
	}

	public void SendSetModel(SetModelContract contract)
	{
		SendContract("setModel", contract);
	}

	public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
	{
		SendContract("storedSettings", storedSettingsContract);
	}

	public void SendWeblink(WeblinkContract clientActionDataContract)
	{
		SendContract("webLink", clientActionDataContract);
	}

	public void SendSamlLink(WeblinkContract clientActionDataContract)
	{
		SendContract("samlLink", clientActionDataContract);
	}

	private void SendContract(string method, object contract)
	{
		try
		{
			using CancellationTokenSource cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource();
			// The task is not awaited, so SendContract returns without waiting for the write to
			// finish; the token bounds the wait with the helper's timeout.
			_jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(cancellationTokenSource.Token);
		}
		catch(Exception e) when(e is IOException or TaskCanceledException or AggregateException)
		{
			Log.Error($"Sending empower contract failed: {e.Message}");
		}
	}
}
