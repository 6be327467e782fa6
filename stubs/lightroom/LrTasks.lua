-- Stand-in for Lightroom Classic's SDK namespace LrTasks, for running the plug-in outside
-- Lightroom: a task runs as a coroutine until its first sleep, so it makes exactly one pass.
local LrTasks = { pcall = pcall }

function LrTasks.startAsyncTask(func, name)
  local ok, err = coroutine.resume(coroutine.create(func))
  if not ok then error(err, 0) end
end

function LrTasks.sleep(seconds)
  coroutine.yield()
end

return LrTasks
