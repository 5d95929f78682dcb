# Stand-in for the QTServer product build that the GitLab stand-in's jobs run (see productbuild):
# compiles every .c/.S under $(SRC_ROOT)/TDDI/FW with the toolchain stand-in, links them with
# TDDI/Lds/linker_script.ld (objects and the linked file in $(OBJDIR)), writes $(OUT)/objdump.txt
# and then $(OUT)/$(HEX).
SRC_ROOT ?= .
OUT ?= output
OBJDIR ?= .build
HEX ?= FW_TDDI_TRUNK_FB.hex
CROSS_COMPILE ?= nds32le-elf-
FW := $(SRC_ROOT)/TDDI/FW
SRCS := $(sort $(shell find $(FW) -name '*.c' -o -name '*.S'))
OBJS := $(patsubst $(SRC_ROOT)/%,$(OBJDIR)/%.o,$(SRCS))
INC := $(addprefix -I$(FW),/Product / /Test /Chip /Sys /Lib /Drv /Hal /Product/common /Algo /App)

all: $(OUT)/$(HEX)

$(OBJDIR)/%.o: $(SRC_ROOT)/%
	@mkdir -p $(@D)
	$(CROSS_COMPILE)gcc $(INC) -c -o $@ $<

$(OBJDIR)/firmware.adx: $(OBJS)
	$(CROSS_COMPILE)gcc -T$(SRC_ROOT)/TDDI/Lds/linker_script.ld -o $@ $^

$(OUT)/objdump.txt: $(OBJDIR)/firmware.adx
	@mkdir -p $(@D)
	$(CROSS_COMPILE)objdump -d $< > $@

$(OUT)/$(HEX): $(OBJDIR)/firmware.adx $(OUT)/objdump.txt
	$(CROSS_COMPILE)objcopy -O ihex $< $@
	@echo 'Merge Hex File: $@'
