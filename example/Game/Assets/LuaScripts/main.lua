-- The main module: reaches C# through CS.
local go = CS.UnityEngine.GameObject("LuaMade")
CS.UnityEngine.Debug.Log("main: created " .. go.name)
local button = go:AddComponent(typeof(CS.UnityEngine.UI.Button))
button.onClick:AddListener(function() print("main: called back from C# through a UnityAction") end)
button.onClick:Invoke()
CS.UnityEngine.SceneManagement.SceneManager.LoadScene("Second")
