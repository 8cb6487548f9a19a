-- The entry module GameEntry launches once Lobby is loaded.
CS.UnityEngine.Debug.Log("LobbyMain: launched")
