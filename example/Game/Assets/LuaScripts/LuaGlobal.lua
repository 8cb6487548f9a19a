-- The hooks LuaMain calls: Update every frame, OnSceneLoaded on each scene load.
local LuaGlobal = { frames = 0 }

function LuaGlobal.Update(deltaTime)
    LuaGlobal.frames = LuaGlobal.frames + 1
    if LuaGlobal.frames == 1 then print("LuaGlobal.Update: first frame, deltaTime " .. deltaTime) end
end

function LuaGlobal.OnSceneLoaded(sceneName)
    print("LuaGlobal.OnSceneLoaded: " .. sceneName)
end

return LuaGlobal
