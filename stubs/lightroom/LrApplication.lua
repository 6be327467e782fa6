-- Stand-in for Lightroom Classic's SDK namespace LrApplication and the catalog it hands out
-- (LrCatalog, LrCollectionSet, LrCollection), for running the plug-in outside Lightroom:
-- one in-memory catalog of photos, collection sets and collections. run.lua sets catalogPath.
local LrApplication = {}
local catalog = { photos = {}, sets = {}, collections = {}, writing = false }

function LrApplication.activeCatalog() return catalog end

function catalog:getPath() return LrApplication.catalogPath end

local function mustWrite(what)
  if not catalog.writing then error(what .. ' outside withWriteAccessDo', 3) end
end

function catalog:withWriteAccessDo(actionName, func)
  assert(not catalog.writing, 'withWriteAccessDo inside withWriteAccessDo')
  catalog.writing = true
  local ok, err = pcall(func)
  catalog.writing = false
  if not ok then error(err, 0) end
  return 'executed'
end

function catalog:findPhotoByPath(path)
  for _, photo in ipairs(catalog.photos) do
    if photo.path == path then return photo end
  end
end

function catalog:addPhoto(path)
  mustWrite('addPhoto')
  local file = io.open(path, 'rb') or error('cannot add ' .. path .. ': no such file')
  file:close()
  assert(not catalog:findPhotoByPath(path), path .. ' is already in the catalog')
  local photo = { path = path }
  catalog.photos[#catalog.photos + 1] = photo
  return photo
end

local function addPhotos(collection, photos)
  mustWrite('addPhotos')
  for _, photo in ipairs(photos) do
    local found = false
    for _, member in ipairs(collection.members) do found = found or member == photo end
    if not found then collection.members[#collection.members + 1] = photo end
  end
end

-- createCollectionSet / createCollection: the existing one of that name under that parent
-- when canReturnPrior is true, else nil.
local function create(list, name, parent, canReturnPrior, fields)
  mustWrite('create')
  assert(type(name) == 'string' and name ~= '', 'a collection needs a name')
  for _, item in ipairs(list) do
    if item.name == name and item.parent == parent then return canReturnPrior and item or nil end
  end
  fields.name, fields.parent = name, parent
  list[#list + 1] = fields
  return fields
end

function catalog:createCollectionSet(name, parent, canReturnPrior)
  return create(catalog.sets, name, parent, canReturnPrior, {})
end

function catalog:createCollection(name, parent, canReturnPrior)
  return create(catalog.collections, name, parent, canReturnPrior, { members = {}, addPhotos = addPhotos })
end

return LrApplication
