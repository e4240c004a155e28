// Starts Royal Fleet on the stand-ins: plugins load, a world starts, a Valmod ship and a Valmod
// raft are placed with the local player aboard, and a few seconds of frames run.
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Propulsion.Rudder;

Host.LoadPlugins();
var player = Host.LoadWorld();
Host.RunFrames(0.1f);

var ship = Host.Place("ValmodShip", Vector3.zero).GetComponent<Ship>();
Host.RunFrames(0.1f);
player.transform.position = ship.m_shipControlls.transform.position + Vector3.back;
ship.m_shipControlls.Interact(player, false, false);
player.SetControls(Vector3.forward);
player.SetControls(Vector3.forward);
Host.RunFrames(3f);
Debug.Log("At the Valmod helm, sail up: " + ship.IsSailUp() + "; camera at " + GameCamera.instance.transform.position);

var raft = Host.Place("ValheimVehicles_WaterVehicleShip_Valmod", new Vector3(80f, 0f, 0f)).GetComponent<VehicleManager>();
Host.RunFrames(3f);
player.StopDoodadControl();
var wheel = raft.GetComponentInChildren<SteeringWheelComponent>();
player.transform.position = wheel.transform.position + Vector3.back;
wheel.Interact(player, false, false);
player.SetControls(new Vector3(1f, 0f, 1f));
Host.RunFrames(2f);
Debug.Log("At the Valmod raft's wheel: " + raft.MovementController.GetSpeedSetting() + ", heading " + raft.transform.eulerAngles.y.ToString("F1"));
