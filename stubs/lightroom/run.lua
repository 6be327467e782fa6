-- Runs the Lightroom plug-in outside Lightroom Classic, under the stand-in SDK modules here:
--   lua5.1 stubs/lightroom/run.lua <appDataFolder> [openCatalogPath]
-- Loads the plug-in's QueueWatcher.lua, which makes one pass over the queue folder under
-- <appDataFolder>, then prints the in-memory catalog's photos and collections.
local here = arg[0]:match('^(.*)[/\\]') or '.'
local appData, catalogPath = arg[1], arg[2]
if not appData then
  io.stderr:write('usage: lua5.1 run.lua <appDataFolder> [openCatalogPath]\n')
  os.exit(2)
end

local modules = {}
function import(name) -- Lightroom's global import
  if not modules[name] then
    local file = io.open(here .. '/' .. name .. '.lua') or error('the stand-in has no ' .. name)
    file:close()
    modules[name] = dofile(here .. '/' .. name .. '.lua')
  end
  return modules[name]
end

import('LrPathUtils').appDataRoot = appData
local LrApplication = import 'LrApplication'
LrApplication.catalogPath = catalogPath or appData .. '/Lightroom Catalog.lrcat'

-- Loading the script starts its task, which runs until its first sleep: one pass.
dofile(here .. '/../../src/LightroomPlugin/ImportMediaPro.lrplugin/QueueWatcher.lua')

local catalog = LrApplication.activeCatalog()
for _, photo in ipairs(catalog.photos) do print('photo ' .. photo.path) end
for _, collection in ipairs(catalog.collections) do
  local name, parent = collection.name, collection.parent
  while parent do name, parent = parent.name .. '/' .. name, parent.parent end
  print('collection ' .. name)
  for _, photo in ipairs(collection.members) do print('  ' .. photo.path) end
end
