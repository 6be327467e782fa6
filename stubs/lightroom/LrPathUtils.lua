-- Stand-in for Lightroom Classic's SDK namespace LrPathUtils, for running the plug-in outside
-- Lightroom. 'appData' is Lightroom's own folder, <appDataRoot>/Adobe/Lightroom, as on Windows.
local LrPathUtils = {}

function LrPathUtils.getStandardFilePath(which)
  assert(which == 'appData', 'the stand-in knows only appData')
  return LrPathUtils.appDataRoot .. '/Adobe/Lightroom'
end

function LrPathUtils.parent(path)
  return path:match('^(.*)[/\\][^/\\]*$')
end

function LrPathUtils.child(path, child)
  return path .. '/' .. child
end

return LrPathUtils
