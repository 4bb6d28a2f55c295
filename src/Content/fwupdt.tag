#fwupdt.check="1"
#fwupdt.mode="auto"
