-- While Lightroom runs, takes the import jobs Import Media Pro leaves in its queue folder
-- (LightroomService.QueueJob): every few seconds each *.job file is read, its files are
-- added to the open catalog and put into collections, and the job file is deleted.
local LrApplication = import 'LrApplication'
local LrFileUtils = import 'LrFileUtils'
local LrLogger = import 'LrLogger'
local LrPathUtils = import 'LrPathUtils'
local LrTasks = import 'LrTasks'

local log = LrLogger('ImportMediaPro')
log:enable('logfile')

-- IMPORTMEDIAPRO_LRQUEUE when set, else <user app data>/ImportMediaPro/lightroom-queue, as in
-- LightroomService.QueueFolder. 'appData' is Lightroom's own folder (%APPDATA%\Adobe\Lightroom
-- on Windows), so the user's application-data folder is two levels up.
local function queueFolder()
  local dev = os.getenv and os.getenv('IMPORTMEDIAPRO_LRQUEUE')
  if dev and dev ~= '' then return dev end
  local appData = LrPathUtils.parent(LrPathUtils.parent(LrPathUtils.getStandardFilePath('appData')))
  return LrPathUtils.child(LrPathUtils.child(appData, 'ImportMediaPro'), 'lightroom-queue')
end

local function samePath(a, b)
  return a:gsub('\\', '/'):lower() == b:gsub('\\', '/'):lower()
end

-- key=value lines; each file line is "file=<path>\t<bracket set or empty>".
local function readJob(path)
  local job = { files = {} }
  for line in assert(LrFileUtils.readFile(path)):gmatch('[^\n]+') do
    local key, value = line:match('^([^=]+)=(.*)$')
    if key == 'file' then
      local file, set = value:match('^([^\t]*)\t?(.*)$')
      job.files[#job.files + 1] = { path = file, set = set }
    elseif key then
      job[key] = value
    end
  end
  if job.version ~= '1' then error('unknown job version ' .. tostring(job.version)) end
  return job
end

-- Collections, all in one write: <collectionSet> / <collection> holds every file; with
-- brackets=1, <collectionSet> / "<collection> brackets" / <set> holds each bracket set, so the
-- sets of one import stay together and apart from other imports' sets of the same name.
local function importJob(catalog, job)
  catalog:withWriteAccessDo('Import Media Pro', function()
    local parent = catalog:createCollectionSet(job.collectionSet, nil, true)
    local all = catalog:createCollection(job.collection, parent, true)
    local brackets
    for _, f in ipairs(job.files) do
      local photo = catalog:findPhotoByPath(f.path) or catalog:addPhoto(f.path)
      all:addPhotos({ photo })
      if job.brackets == '1' and f.set ~= '' then
        brackets = brackets or catalog:createCollectionSet(job.collection .. ' brackets', parent, true)
        catalog:createCollection(f.set, brackets, true):addPhotos({ photo })
      end
    end
  end)
end

-- One look into the queue. A job for another catalog waits; a job that fails stays and is logged.
local function pass()
  local folder = queueFolder()
  if not LrFileUtils.exists(folder) then return end
  local jobs = {}
  for path in LrFileUtils.files(folder) do
    if path:sub(-4) == '.job' then jobs[#jobs + 1] = path end
  end
  table.sort(jobs) -- names carry the time they were queued
  local catalog = LrApplication.activeCatalog()
  for _, path in ipairs(jobs) do
    local ok, err = LrTasks.pcall(function()
      local job = readJob(path)
      if job.catalog and job.catalog ~= '' and not samePath(job.catalog, catalog:getPath()) then
        return
      end
      importJob(catalog, job)
      assert(LrFileUtils.delete(path))
      log:info('imported ' .. path)
    end)
    if not ok then log:error(path .. ': ' .. tostring(err)) end
  end
end

LrTasks.startAsyncTask(function()
  while true do
    local ok, err = LrTasks.pcall(pass)
    if not ok then log:error(tostring(err)) end
    LrTasks.sleep(5)
  end
end, 'Import Media Pro queue')
