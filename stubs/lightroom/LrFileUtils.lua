-- Stand-in for Lightroom Classic's SDK namespace LrFileUtils, for running the plug-in outside
-- Lightroom, on the real files.
local LrFileUtils = {}

local function quote(path)
  return "'" .. path:gsub("'", "'\\''") .. "'"
end

function LrFileUtils.exists(path)
  if os.execute('test -d ' .. quote(path)) == 0 then return 'directory' end
  local file = io.open(path, 'rb')
  if file then file:close() return 'file' end
  return false
end

function LrFileUtils.files(folder)
  local list = io.popen('find ' .. quote(folder) .. ' -mindepth 1 -maxdepth 1 -type f')
  local paths = {}
  for path in list:lines() do paths[#paths + 1] = path end
  list:close()
  local i = 0
  return function() i = i + 1 return paths[i] end
end

function LrFileUtils.readFile(path)
  local file = assert(io.open(path, 'rb'))
  local text = file:read('*a')
  file:close()
  return text
end

function LrFileUtils.delete(path)
  local ok, err = os.remove(path)
  return ok == true, err
end

return LrFileUtils
