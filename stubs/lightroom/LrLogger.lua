-- Stand-in for Lightroom Classic's SDK namespace LrLogger, for running the plug-in outside
-- Lightroom: every message goes to stderr.
local logger = {}

function logger:enable(actions) end
function logger:info(...) io.stderr:write('info: ', table.concat({ ... }, ' '), '\n') end
function logger:error(...) io.stderr:write('error: ', table.concat({ ... }, ' '), '\n') end

return setmetatable({}, { __call = function(_, name) return logger end })
