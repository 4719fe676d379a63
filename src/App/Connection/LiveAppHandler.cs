/*
 * Creates one EmpowerLiveApp for each incoming UI communication and keeps every live one in a list
 * until it disconnects. While the main slot is free and limited RPC is off, a new connection
 * becomes the main connection. When the main connection drops, the slot reopens, and if
 * quitOnConnectionLost is set, a 10-second timer calls the shutdown callback unless a new main
 * connection cancels it first. The list, the slot flag and the timer are all guarded by locking
 * the list. Dispose sets a flag that stops teardown from editing the list or arming the timer.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using System;
using System.Collections.Generic;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.App.Connection;

public class LiveAppHandler
{
	private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
	private readonly bool _quitOnConnectionLost;
	private readonly Action _requestShutdown;
	private readonly bool _useLimitedRpc;

	/// <summary>
	/// True while no connection holds the main role; it starts true, is cleared when a connection
	/// takes the role, and is set again when that connection is torn down.
	/// </summary>
	private bool _mainConnectionAvailable;

	private bool _disposing;
	/// <summary>
	/// The pending shutdown timer, or null when none is armed.
	/// </summary>
	private Timer _delayTimer;
	private readonly List<EmpowerLiveApp> _connections;

	public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown, bool useLimitedRpc = false)
	{
		_empowerLiveAppFactory = empowerLiveAppFactory;
		_quitOnConnectionLost = quitOnConnectionLost;
		_requestShutdown = requestShutdown;
		_useLimitedRpc = useLimitedRpc;
		_mainConnectionAvailable = true;

		_connections = new List<EmpowerLiveApp>();
	}

	public void Dispose(bool killConnections)
	{
		_disposing = true;

		if(killConnections)
			KillConnections();
	}

	private void KillConnections()
	{
		lock(_connections)
		{
			foreach(EmpowerLiveApp connection in _connections)
			{
				connection.Dispose();
			}
			_connections.Clear();
		}
	}

	public IDisposable CreateLiveApp(ITextMessageCommunication communication)
	{
		var isMainConnection = false;
		lock(_connections)
		{
			// With useLimitedRpc every connection is non-main, so the slot is never taken and the
			// shutdown timer is never armed.
			isMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
			if(isMainConnection)
			{
				_mainConnectionAvailable = false;

				// Taking the slot cancels a pending shutdown; for example, a UI that reconnects 4
				// s after the main connection drops disposes the timer before its 10 s run out.
				_delayTimer?.Dispose();
				_delayTimer = null;
			}
		}
		Log.Debug($"New incoming connection is main? '{isMainConnection}'");

		EmpowerLiveApp newLiveApp = _empowerLiveAppFactory.Create(
			communication,
			isMainConnection
		);
		StartLiveAppConnection(newLiveApp);
		return newLiveApp;
	}

	private void StartLiveAppConnection(EmpowerLiveApp liveApp)
	{
		lock(_connections)
		{
			_connections.Add(liveApp);
		}
		StartConnectionWorker(liveApp);
		Log.Info($"UI has connected to service.");
	}

	private void StartConnectionWorker(EmpowerLiveApp liveApp)
	{
		// The handler is attached before Start, so a disconnect raised right away is seen here.
		liveApp.OnDisconnect += () =>
		{
			var connectionType = liveApp.IsMainConnection ? "main connection" : "connection";
			Log.Info($"UI {connectionType} has disconnected.");
			TearDownLiveApp(liveApp);
		};
		liveApp.Start();
	}

	private void TearDownLiveApp(EmpowerLiveApp liveApp)
	{
		// During disposal the list is left alone, so a disconnect raised while KillConnections
		// walks the list cannot alter it mid-loop.
		if(!_disposing)
		{
			lock(_connections)
			{
				_connections.Remove(liveApp);
			}
		}
		// Only the main connection owns the slot and the timer, so other connections need nothing
		// more here.
		if(!liveApp.IsMainConnection)
		{
			return;
		}

		Log.Debug($"Removing main connection");
		lock(_connections)
		{
			// Frees the main slot so the next connection becomes main and can cancel the timer; the
			// timer is made under the same lock, so a connection that takes the slot cancels it.
			_mainConnectionAvailable = true;
			if(!_disposing && _quitOnConnectionLost)
			{
				DelayedShutdown();
			}
		}

		// The connection is disposed outside the lock.
		liveApp.Dispose();
	}

	private void DelayedShutdown()
	{
		Log.Info($"Lost connection to UI. Will shut down client in 10s if no new connection is established.");
		// The period is Timeout.Infinite, so the callback fires once, 10000 ms after arming.
		_delayTimer = new Timer(_ =>
		{
			Log.Info($"Shutting down the service because the UI connection is lost.");
			_requestShutdown();
		}, null, 10000, Timeout.Infinite);
	}
}
