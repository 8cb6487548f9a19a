-- The entry module GameEntry launches once Lobby is loaded: it reaches C# through CS.
CS.UnityEngine.Debug.Log("LobbyMain: launched")
local go = CS.UnityEngine.GameObject("LuaMade")
CS.UnityEngine.Debug.Log("LobbyMain: created " .. go.name)
local button = go:AddComponent(typeof(CS.UnityEngine.UI.Button))
button.onClick:AddListener(function() print("LobbyMain: called back from C# through a UnityAction") end)
button.onClick:Invoke()
CS.UnityEngine.SceneManagement.SceneManager.LoadScene("Second")
