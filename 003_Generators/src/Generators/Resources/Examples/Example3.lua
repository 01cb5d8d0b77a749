-- The odd harmonics up to the ninth: nearly a square wave
local y = 0
for k = 1, 9, 2 do
  y = y + math.sin(2 * math.pi * k * x) / k
end
return 4 / math.pi * y
